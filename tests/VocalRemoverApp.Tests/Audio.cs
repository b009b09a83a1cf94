/*
 * Shared helpers for the separator tests. They declare the non-parallel collection that all model
 * tests join, make fresh temp folders and build synthetic stereo songs. They also write and read
 * WAV files through NAudio and measure a single tone's amplitude in one channel. Tests build a
 * song, write it to a temp WAV, run the separator, read back the output and compare samples or
 * tone amplitudes.
 */
using System;
using System.IO;
using NAudio.Wave;
using Xunit;

namespace VocalRemoverApp.Tests
{
    // Un solo file di log per ONNXVocalRemover: i test non girano in parallelo
    [CollectionDefinition("Modello", DisableParallelization = true)]
    public class ModelloCollection { }

    internal static class Audio
    {
        /// <summary>
        /// The model file is expected next to the test binaries.
        /// </summary>
        public static string ModelPath => Path.Combine(AppContext.BaseDirectory, "centre_cancel.onnx");

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "vr_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // Tono centrale a 440 Hz in entrambi i canali, più un tono solo a sinistra
        public static float[] Song(int sampleRate, double seconds, float leftFreq = 1000f, float leftAmp = 0.3f)
        {
            int frames = (int)(sampleRate * seconds);
            // Samples are interleaved left and right, so frame i sits at indices 2i and 2i + 1.
            float[] samples = new float[frames * 2];
            for (int i = 0; i < frames; i++)
            {
                float centre = Tone(440f, 0.3f, i, sampleRate);
                // The 440 Hz tone is identical in both channels while the extra tone is left-only,
                // so removing the centre should keep only leftFreq.
                samples[i * 2] = centre + Tone(leftFreq, leftAmp, i, sampleRate);
                samples[i * 2 + 1] = centre;
            }
            return samples;
        }

        public static float Tone(float freq, float amp, int i, int sampleRate)
        {
            return amp * (float)Math.Sin(2 * Math.PI * freq * i / sampleRate);
        }

        public static string WriteWav(string path, int sampleRate, int channels, float[] samples)
        {
            using (var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels)))
                writer.WriteSamples(samples, 0, samples.Length);
            return path;
        }

        public static float[] ReadWav(string path, out WaveFormat format)
        {
            // The format comes from WaveFileReader because AudioFileReader always delivers 32-bit
            // floats. This lets tests see whether the file itself is PCM or float.
            using (var file = new WaveFileReader(path))
                format = file.WaveFormat;
            using (var reader = new AudioFileReader(path))
            {
                // AudioFileReader.Length counts bytes of float output, so dividing by 4 gives the
                // sample count; the resize trims the array if fewer samples were read.
                float[] samples = new float[reader.Length / 4];
                int read = reader.Read(samples, 0, samples.Length);
                Array.Resize(ref samples, read);
                return samples;
            }
        }

        // Ampiezza di un tono su un canale, per frame [start, start + length)
        public static double Amplitude(float[] stereo, int channel, int sampleRate, double freq, int start, int length)
        {
            double re = 0, im = 0;
            for (int i = start; i < start + length; i++)
            {
                double a = 2 * Math.PI * freq * i / sampleRate;
                re += stereo[i * 2 + channel] * Math.Cos(a);
                im += stereo[i * 2 + channel] * Math.Sin(a);
            }
            // Correlating with cos and sin gives amplitude * length / 2 over whole cycles, so the
            // factor 2 / length recovers the amplitude. A 0.3 sine at 1000 Hz over 44100 samples
            // measures about 0.3.
            return 2 * Math.Sqrt(re * re + im * im) / length;
        }
    }
}
