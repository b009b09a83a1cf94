#!/usr/bin/env python3
"""Writes stubs/centre_cancel.onnx, the stand-in separation model: no trained model can be had here.

Input `input` float [1, 4, 1025, 256] (L_re, L_im, R_re, R_im), output `output` [1, 2, 1025, 256]
= L minus R (Split on axis 1, then Sub): centre-channel cancellation, which removes what is
panned to the centre. Opset 13. Standard library only: the protobuf fields are encoded here.
"""
import os


def varint(n):
    out = bytearray()
    while True:
        b = n & 0x7F
        n >>= 7
        out.append(b | (0x80 if n else 0))
        if not n:
            return bytes(out)


def field(number, value):
    """A varint field for an int, a length-delimited field for bytes or str."""
    if isinstance(value, int):
        return varint(number << 3) + varint(value)
    if isinstance(value, str):
        value = value.encode()
    return varint(number << 3 | 2) + varint(len(value)) + value


def tensor_type(name, shape):
    dims = b"".join(field(1, field(1, d)) for d in shape)  # TensorShapeProto.dim.dim_value
    tensor = field(1, 1) + field(2, dims)  # elem_type FLOAT, shape
    return field(1, name) + field(2, field(1, tensor))  # ValueInfoProto: name, type.tensor_type


def node(op, inputs, outputs, attributes=b""):
    return b"".join(field(1, i) for i in inputs) + b"".join(field(2, o) for o in outputs) \
        + field(4, op) + attributes


doc = "Stand-in separation model: output = L - R (centre-channel cancellation)."
axis = field(5, field(1, "axis") + field(3, 1) + field(20, 2))  # AttributeProto INT
graph = (field(1, node("Split", ["input"], ["left", "right"], axis))
         + field(1, node("Sub", ["left", "right"], ["output"]))
         + field(2, "centre_cancel")
         + field(11, tensor_type("input", [1, 4, 1025, 256]))
         + field(12, tensor_type("output", [1, 2, 1025, 256])))
model = (field(6, doc) + field(1, 7) + field(2, "make_centre_cancel_model.py")
         + field(7, graph) + field(8, field(2, 13)))  # doc_string first, ir_version 7, opset 13

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "centre_cancel.onnx"), "wb") as f:
    f.write(model)
