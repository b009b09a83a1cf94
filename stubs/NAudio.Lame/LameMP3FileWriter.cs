// Stand-in per il pacchetto NAudio.Lame, che nessun registry qui fornisce: solo i membri che
// SaveAsMp3 usa. Codifica davvero tramite libmp3lame0 di Debian (libmp3lame.so.0).
using System;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame
{
    public class LameMP3FileWriter : Stream
    {
        private const string Lib = "libmp3lame.so.0";

        [DllImport(Lib)] private static extern IntPtr lame_init();
        [DllImport(Lib)] private static extern int lame_set_in_samplerate(IntPtr gfp, int rate);
        [DllImport(Lib)] private static extern int lame_set_num_channels(IntPtr gfp, int channels);
        [DllImport(Lib)] private static extern int lame_set_brate(IntPtr gfp, int brate);
        [DllImport(Lib)] private static extern int lame_init_params(IntPtr gfp);
        [DllImport(Lib)] private static extern int lame_encode_buffer_interleaved(IntPtr gfp, short[] pcm, int numSamples, byte[] mp3buf, int mp3bufSize);
        [DllImport(Lib)] private static extern int lame_encode_flush(IntPtr gfp, byte[] mp3buf, int size);
        [DllImport(Lib)] private static extern int lame_close(IntPtr gfp);

        private readonly Stream output;
        private readonly int channels;
        private IntPtr lame;

        public LameMP3FileWriter(Stream output, WaveFormat format, int bitrateKbps)
        {
            this.output = output;
            // The stub reads only the channel count and sample rate from the format, and Write
            // treats every input as 16-bit PCM. NAudio.Lame's writer also accepts 32-bit IEEE
            // float input and rejects other encodings.
            channels = format.Channels;
            lame = lame_init();
            if (lame == IntPtr.Zero)
                throw new InvalidOperationException("lame_init fallito");
            lame_set_in_samplerate(lame, format.SampleRate);
            lame_set_num_channels(lame, channels);
            lame_set_brate(lame, bitrateKbps);
            if (lame_init_params(lame) < 0)
                throw new InvalidOperationException("lame_init_params fallito");
        }

        // PCM 16 bit interleaved
        public override void Write(byte[] buffer, int offset, int count)
        {
            short[] pcm = new short[count / 2];
            Buffer.BlockCopy(buffer, offset, pcm, 0, pcm.Length * 2);
            int samplesPerChannel = pcm.Length / channels;
            byte[] mp3 = new byte[samplesPerChannel * 5 / 4 + 7200];
            int written = lame_encode_buffer_interleaved(lame, pcm, samplesPerChannel, mp3, mp3.Length);
            if (written < 0)
                throw new IOException("Errore codifica MP3: " + written);
            output.Write(mp3, 0, written);
        }

        protected override void Dispose(bool disposing)
        {
            if (lame != IntPtr.Zero)
            {
                byte[] mp3 = new byte[7200];
                int written = lame_encode_flush(lame, mp3, mp3.Length);
                if (written > 0)
                    output.Write(mp3, 0, written);
                output.Flush();
                lame_close(lame);
                lame = IntPtr.Zero;
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => output.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
