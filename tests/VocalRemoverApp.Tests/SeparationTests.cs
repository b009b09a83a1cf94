/*
 * End-to-end tests of the separator on 44.1 kHz synthetic songs, run in the shared non-parallel
 * collection. They check the model info text, and they check that WAV output names its files after
 * the input, drops the centre tone, keeps the side tone and writes vocals as mix minus
 * instrumental. They also check that default settings produce a 192 kbps MP3 with no vocals file,
 * a final 100% progress event and a "Completato!" message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using NAudio.Wave;
using Xunit;

namespace VocalRemoverApp.Tests
{
    [Collection("Modello")]
    public class SeparationTests
    {
        private const int Rate = 44100;

        [Fact]
        public void GetModelInfo_NamesInputAndOutputWithShapes()
        {
            using (var remover = new ONNXVocalRemover(Audio.ModelPath))
            {
                string info = remover.GetModelInfo();
                // The text must match exactly, with a newline and two spaces between name and
                // shape. 1025 bins is nFft / 2 + 1 for nFft 2048, and 256 frames at hop 512 span
                // 255 * 512 + 2048 = 132608 samples, the chunk size.
                Assert.Contains("Nome: input\n  Shape: [1, 4, 1025, 256]", info);
                Assert.Contains("Nome: output\n  Shape: [1, 2, 1025, 256]", info);
            }
        }

        [Fact]
        public async Task SeparateToWav_RemovesCentreAndWritesVocalsAsMixMinusInstrumental()
        {
            string dir = Audio.NewDir();
            // 5 s: tre chunk da 132608 campioni con passo 99456
            float[] song = Audio.Song(Rate, 5.0);
            string input = Audio.WriteWav(Path.Combine(dir, "song.wav"), Rate, 2, song);

            using (var remover = new ONNXVocalRemover(Audio.ModelPath))
            {
                var result = await remover.SeparateAsync(input, dir, generateVocals: true, outputFormat: "wav");

                Assert.True(result.Success, result.Error);
                // Each output name is the input's base name plus _vocalremoved or _vocals, with
                // the format's extension, inside the output folder.
                Assert.Equal(Path.Combine(dir, "song_vocalremoved.wav"), result.InstrumentalFile);
                Assert.Equal(Path.Combine(dir, "song_vocals.wav"), result.VocalsFile);
                float[] instrumental = Audio.ReadWav(result.InstrumentalFile, out _);
                float[] vocals = Audio.ReadWav(result.VocalsFile, out _);
                // The instrumental must have exactly as many samples as the input.
                Assert.Equal(song.Length, instrumental.Length);

                for (int channel = 0; channel < 2; channel++)
                {
                    // Over 0.5 s to 4.5 s, the left-only 1000 Hz tone must measure about 0.3 in
                    // both output channels, while the 440 Hz centre tone must almost vanish.
                    Assert.InRange(Audio.Amplitude(instrumental, channel, Rate, 1000, Rate / 2, 4 * Rate), 0.29, 0.31);
                    Assert.InRange(Audio.Amplitude(instrumental, channel, Rate, 440, Rate / 2, 4 * Rate), 0.0, 0.005);
                }
                for (int i = 0; i < song.Length; i++)
                    Assert.Equal(song[i] - instrumental[i], vocals[i], 1e-6f);
            }
        }

        [Fact]
        public async Task SeparateWithDefaults_WritesMp3AtBitrateAndReportsProgress()
        {
            string dir = Audio.NewDir();
            float[] song = Audio.Song(Rate, 3.0);
            string input = Audio.WriteWav(Path.Combine(dir, "song.wav"), Rate, 2, song);

            using (var remover = new ONNXVocalRemover(Audio.ModelPath))
            {
                var percents = new List<float>();
                var messages = new List<string>();
                remover.OnProgressPercent += (s, p) => percents.Add(p);
                remover.OnProgress += (s, m) => messages.Add(m);

                // With default arguments the output is MP3 and no vocals file is made.
                var result = await remover.SeparateAsync(input, dir);

                Assert.True(result.Success, result.Error);
                Assert.Equal(Path.Combine(dir, "song_vocalremoved.mp3"), result.InstrumentalFile);
                Assert.Null(result.VocalsFile);
                Assert.Equal(100f, percents[percents.Count - 1]);
                Assert.Contains("Completato!", messages);

                long samples = 0;
                using (var mp3 = File.OpenRead(result.InstrumentalFile))
                {
                    Mp3Frame frame;
                    while ((frame = Mp3Frame.LoadFromStream(mp3)) != null)
                    {
                        // Every MP3 frame must be 192 kbps at the input's sample rate.
                        Assert.Equal(192000, frame.BitRate);
                        Assert.Equal(Rate, frame.SampleRate);
                        samples += frame.SampleCount;
                    }
                }
                // Ritardo dell'encoder, frame di tag e padding: al più quattro frame in più
                Assert.InRange(samples, song.Length / 2, song.Length / 2 + 4 * 1152);
            }
        }
    }
}
