/*
 * Forward and inverse short-time Fourier transform with a periodic Hann window and no centre
 * padding, so frame t starts at sample t * hop. ComputeStft keeps bins 0..nFft/2 of each MathNet
 * FFT. InverseStft rebuilds the full spectrum by conjugate symmetry, inverts it, and overlap-adds
 * with the same window, dividing by the summed squared window. With FourierOptions.Matlab the
 * forward FFT is unscaled and the inverse scales by 1/n, so a round trip with the same nFft and
 * hop returns the signal.
 */
using System;
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace VocalRemoverApp
{
    /// <summary>
    /// STFT con finestra di Hann, senza padding centrale. Layout [frame, bin], bin 0..nFft/2.
    /// </summary>
    public static class StftUtils
    {
        // Frame la cui finestra sta tutta nel segnale: inverso di (frames - 1) * hop + nFft
        public static int EstimateNumFrames(int length, int nFft, int hop)
        {
            // Example: length 10000, nFft 4096, hop 1024 gives 1 + 5904 / 1024 = 6 frames, the
            // last ending at 5 * 1024 + 4096 = 9216.
            return 1 + (length - nFft) / hop;
        }

        public static Complex[,] ComputeStft(float[] signal, int nFft, int hop, int numFrames)
        {
            double[] window = HannWindow(nFft);
            int bins = nFft / 2 + 1;
            Complex[,] stft = new Complex[numFrames, bins];
            Complex[] buffer = new Complex[nFft];

            for (int t = 0; t < numFrames; t++)
            {
                int start = t * hop;
                for (int n = 0; n < nFft; n++)
                {
                    // I campioni oltre la fine valgono zero
                    int idx = start + n;
                    // Zero padding lets numFrames exceed EstimateNumFrames for the signal, e.g. to
                    // fill a fixed model width.
                    buffer[n] = idx < signal.Length ? signal[idx] * window[n] : 0.0;
                }

                Fourier.Forward(buffer, FourierOptions.Matlab);

                for (int k = 0; k < bins; k++)
                    stft[t, k] = buffer[k];
            }

            return stft;
        }

        public static float[] InverseStft(Complex[,] stft, int nFft, int hop, int length)
        {
            double[] window = HannWindow(nFft);
            int numFrames = stft.GetLength(0);
            int bins = stft.GetLength(1);
            // The buffer is sized to the larger of the requested length and the end of the last
            // frame, so overlap-add never writes past it; the extra tail is then dropped.
            int total = Math.Max(length, (numFrames - 1) * hop + nFft);
            double[] output = new double[total];
            double[] windowSum = new double[total];
            Complex[] buffer = new Complex[nFft];

            for (int t = 0; t < numFrames; t++)
            {
                // Spettro completo per simmetria coniugata
                for (int k = 0; k < nFft; k++)
                {
                    if (k < bins)
                        buffer[k] = stft[t, k];
                    else
                        buffer[k] = Complex.Conjugate(stft[t, nFft - k]);
                }

                Fourier.Inverse(buffer, FourierOptions.Matlab);

                int start = t * hop;
                for (int n = 0; n < nFft; n++)
                {
                    // The window is applied a second time at synthesis. Dividing by the sum of
                    // squared windows then undoes the analysis and synthesis windowing together.
                    output[start + n] += buffer[n].Real * window[n];
                    windowSum[start + n] += window[n] * window[n];
                }
            }

            float[] result = new float[length];
            for (int i = 0; i < length; i++)
            {
                // Where the squared-window sum is about zero (sample 0, where the Hann window is
                // 0, or samples no frame reaches), the raw sum is kept instead of being divided.
                result[i] = (float)(windowSum[i] > 1e-8 ? output[i] / windowSum[i] : output[i]);
            }

            return result;
        }

        // Hann periodica
        private static double[] HannWindow(int size)
        {
            double[] window = new double[size];
            for (int n = 0; n < size; n++)
                window[n] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * n / size);
            return window;
        }
    }
}
