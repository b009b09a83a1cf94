/*
 * End-to-end tests of SeparateAsync options using the real model, run in the shared non-parallel
 * collection. Each test writes a synthetic song into a fresh temp folder and separates it to WAV,
 * usually several times with different SeparationOptions. It then compares the read-back samples
 * or tone amplitudes between runs. The tests cover loading and input errors, float versus 16-bit
 * WAV, mixing vocals back at a level with clamping, denoise, TTA with zero overlap, and the
 * watermark in the free version.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NAudio.Wave;
using Xunit;

namespace VocalRemoverApp.Tests
{
    [Collection("Modello")]
    public class OptionTests
    {
        private const int Rate = 44100;

        /// <summary>
        /// A failed separation fails the test with the separator's own error text. The helper
        /// returns the interleaved instrumental samples.
        /// </summary>
        private static async Task<float[]> Separate(ONNXVocalRemover remover, string input, string outDir, SeparationOptions options)
        {
            var result = await remover.SeparateAsync(input, outDir, options: options, outputFormat: "wav");
            Assert.True(result.Success, result.Error);
            return Audio.ReadWav(result.InstrumentalFile, out _);
        }

        [Fact]
        public async Task Errors_OfLoadingAndSeparating()
        {
            string dir = Audio.NewDir();
            // A missing model throws FileNotFoundException. A file that is not a model gives
            // exactly Exception (Assert.Throws rejects subclasses) with the prefixed message.
            Assert.Throws<FileNotFoundException>(() => new ONNXVocalRemover(Path.Combine(dir, "manca.onnx")));
            string notModel = Path.Combine(dir, "testo.onnx");
            File.WriteAllText(notModel, "non è un modello");
            var ex = Assert.Throws<Exception>(() => new ONNXVocalRemover(notModel));
            Assert.StartsWith("Errore caricamento modello ONNX: ", ex.Message);

            using (var remover = new ONNXVocalRemover(Audio.ModelPath))
            {
                // A missing input throws, whereas the unsupported mono input below returns a
                // failed result with a message instead.
                await Assert.ThrowsAsync<FileNotFoundException>(() => remover.SeparateAsync(Path.Combine(dir, "manca.wav"), dir));

                // One second of mono silence.
                string mono = Audio.WriteWav(Path.Combine(dir, "mono.wav"), Rate, 1, new float[Rate]);
                var result = await remover.SeparateAsync(mono, dir);
                Assert.False(result.Success);
                Assert.Equal("Solo file stereo (2 canali) supportati.", result.Error);
            }
        }

        [Fact]
        public async Task WavOutput_IsFloatByDefaultAndPcm16WhenAsked()
        {
            string dir = Audio.NewDir();
            string input = Audio.WriteWav(Path.Combine(dir, "song.wav"), Rate, 2, Audio.Song(Rate, 2.0));

            using (var remover = new ONNXVocalRemover(Audio.ModelPath))
            {
                var floatRun = await remover.SeparateAsync(input, Path.Combine(dir, "float"), outputFormat: "wav");
                // Float output is the default, since only this run sets Output32BitFloat = false.
                var pcmRun = await remover.SeparateAsync(input, Path.Combine(dir, "pcm"), options: new SeparationOptions { Output32BitFloat = false }, outputFormat: "wav");
                float[] floats = Audio.ReadWav(floatRun.InstrumentalFile, out WaveFormat floatFormat);
                float[] pcm = Audio.ReadWav(pcmRun.InstrumentalFile, out WaveFormat pcmFormat);

                Assert.Equal(WaveFormatEncoding.IeeeFloat, floatFormat.Encoding);
                Assert.Equal(32, floatFormat.BitsPerSample);
                Assert.Equal(WaveFormatEncoding.Pcm, pcmFormat.Encoding);
                Assert.Equal(16, pcmFormat.BitsPerSample);
                // Both files read back as floats. The 16-bit step of 1 / 32768 (about 3e-5) stays
                // inside the 1e-4 tolerance.
                Assert.Equal(floats.Length, pcm.Length);
                for (int i = 0; i < floats.Length; i++)
                    Assert.Equal(floats[i], pcm[i], 1e-4f);
            }
        }

        [Fact]
        public async Task VocalLevel_AddsVocalsToInstrumentalClamped()
        {
            string dir = Audio.NewDir();
            // Tono sinistro forte: strumentale + metà voce supera 1
            string input = Audio.WriteWav(Path.Combine(dir, "song.wav"), Rate, 2, Audio.Song(Rate, 2.0, leftAmp: 0.9f));

            using (var remover = new ONNXVocalRemover(Audio.ModelPath))
            {
                // This reference run provides the pure instrumental and vocals. The mixed run
                // should equal instrumental + 0.5 * vocals, clamped to [-1, 1].
                var pure = await remover.SeparateAsync(input, Path.Combine(dir, "puro"), generateVocals: true, outputFormat: "wav");
                float[] instrumental = Audio.ReadWav(pure.InstrumentalFile, out _);
                float[] vocals = Audio.ReadWav(pure.VocalsFile, out _);
                float[] mixed = await Separate(remover, input, Path.Combine(dir, "mix"), new SeparationOptions { VocalLevel = 0.5f });

                bool clamped = false;
                for (int i = 0; i < mixed.Length; i++)
                {
                    // On the left, the instrumental keeps the 0.9 tone and the vocals hold the 0.3
                    // centre tone, so peaks reach up to 0.9 + 0.15 = 1.05.
                    float sum = instrumental[i] + vocals[i] * 0.5f;
                    clamped |= Math.Abs(sum) > 1.0f;
                    Assert.Equal(Math.Clamp(sum, -1.0f, 1.0f), mixed[i], 1e-6f);
                }
                // This check guarantees that at least one sample actually went through the clamp.
                Assert.True(clamped);
            }
        }

        [Fact]
        public async Task Denoise_WeakensHighToneAt44100()
        {
            string dir = Audio.NewDir();
            // Tono debole: i salti restano sotto 0.3 e agisce il passa-basso a 18 kHz
            string input = Audio.WriteWav(Path.Combine(dir, "song.wav"), Rate, 2, Audio.Song(Rate, 2.0, leftFreq: 19000f, leftAmp: 0.05f));

            using (var remover = new ONNXVocalRemover(Audio.ModelPath))
            {
                float[] plain = await Separate(remover, input, Path.Combine(dir, "plain"), new SeparationOptions());
                float[] denoised = await Separate(remover, input, Path.Combine(dir, "denoise"), new SeparationOptions { EnableDenoise = true });

                // Both runs are measured from 0.5 s for one second. The weak 19 kHz tone must
                // survive plain separation within 10% and lose at least 30% with denoise.
                double before = Audio.Amplitude(plain, 0, Rate, 19000, Rate / 2, Rate);
                double after = Audio.Amplitude(denoised, 0, Rate, 19000, Rate / 2, Rate);
                Assert.InRange(before, 0.045, 0.055);
                Assert.InRange(after, 0.0, 0.7 * before);
            }
        }

        [Fact]
        public async Task TtaAndNoOverlap_KeepTheSeparation()
        {
            string dir = Audio.NewDir();
            // Tono sinistro a 18 kHz: uno shift lungo le frequenze lo perderebbe
            string input = Audio.WriteWav(Path.Combine(dir, "song.wav"), Rate, 2, Audio.Song(Rate, 5.0, 18000f));

            using (var remover = new ONNXVocalRemover(Audio.ModelPath))
            {
                // Both runs use the default 0.3 amplitude for the left tone.
                float[] tta = await Separate(remover, input, Path.Combine(dir, "tta"), new SeparationOptions { EnableTTA = true, Shifts = 2 });
                float[] noOverlap = await Separate(remover, input, Path.Combine(dir, "overlap0"), new SeparationOptions { Overlap = 0f });

                // Lontano dai bordi dei chunk (passo 99456): con TTA gli ultimi 64 frame STFT di
                // ogni chunk vanno persi nello shift. Resta solo il tono sinistro, nei due canali.
                foreach (int start in new[] { 34000, 133456 })
                {
                    // The windows start at 34000 and 34000 + 99456, the same offset inside the
                    // first and second chunk, and each runs for 60000 samples.
                    for (int i = start; i < start + 60000; i++)
                    {
                        float expected = Audio.Tone(18000f, 0.3f, i, Rate);
                        Assert.Equal(expected, tta[i * 2], 1e-3f);
                        Assert.Equal(expected, tta[i * 2 + 1], 1e-3f);
                        // For the zero-overlap run only the left channel is checked.
                        Assert.Equal(expected, noOverlap[i * 2], 1e-3f);
                    }
                }
            }
        }

        [Fact]
        public async Task Watermark_MixedFromThirtySecondsInFreeVersionOnly()
        {
            // The 8 kHz rate keeps the 31 s song small. The watermark is 2 s of 600 Hz mono at
            // 11025 Hz, so it differs from the song in both rate and channel count.
            const int rate = 8000;
            const int wmRate = 11025;
            string dir = Audio.NewDir();
            string input = Audio.WriteWav(Path.Combine(dir, "song.wav"), rate, 2, Audio.Song(rate, 31.0));
            float[] watermark = Enumerable.Range(0, wmRate * 2).Select(i => Audio.Tone(600f, 0.5f, i, wmRate)).ToArray();
            string wmPath = Audio.WriteWav(Path.Combine(dir, "wm.wav"), wmRate, 1, watermark);

            using (var remover = new ONNXVocalRemover(Audio.ModelPath))
            {
                float[] pro = await Separate(remover, input, Path.Combine(dir, "pro"), new SeparationOptions { IsFreeVersion = false, WatermarkPath = wmPath });
                float[] free = await Separate(remover, input, Path.Combine(dir, "free"), new SeparationOptions { WatermarkPath = wmPath });
                float[] missing = await Separate(remover, input, Path.Combine(dir, "missing"), new SeparationOptions { WatermarkPath = Path.Combine(dir, "manca.wav") });

                // This is the interleaved index of the frame at 30 s: 8000 * 30 * 2 = 480000.
                int start = rate * 30 * 2;
                // Up to 30 s the free output must match the paid one sample for sample.
                Assert.Equal(pro.Take(start), free.Take(start));
                // A missing watermark file gives no error and the same output as the paid version.
                Assert.Equal(pro, missing);
                for (int channel = 0; channel < 2; channel++)
                {
                    // The song has no 600 Hz content, so the paid output measures near 0. The free
                    // output must carry the watermark tone at close to its 0.5 amplitude in both
                    // channels during the second after 30 s.
                    Assert.InRange(Audio.Amplitude(free, channel, rate, 600, rate * 30, rate), 0.45, 0.5);
                    Assert.InRange(Audio.Amplitude(pro, channel, rate, 600, rate * 30, rate), 0.0, 0.01);
                }
            }
        }
    }
}
