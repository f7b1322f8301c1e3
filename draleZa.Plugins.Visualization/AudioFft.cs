using System;

namespace draleZa.Plugins.Visualization
{
    /// <summary>
    /// Magnitude spectrum of interleaved PCM16 audio, shared by the spectrum views.
    /// </summary>
    internal static class AudioFft
    {
        /// <summary>
        /// The longest block transformed; 2048 frames at 44100 Hz is about 46 ms.
        /// </summary>
        private const int MaxFrames = 2048;

        /// <summary>
        /// Fills spectrum.Length bins spanning 0 Hz to Nyquist linearly: bin i stands for
        /// i * sampleRate / (2 * (spectrum.Length - 1)). All state is local, so the audio thread
        /// may call it while other views render.
        /// </summary>
        public static void ComputeMagnitudeSpectrum(ReadOnlySpan<byte> pcm16, int channels, float[] spectrum)
        {
            Array.Clear(spectrum);
            if (spectrum.Length == 0 || channels <= 0) return;
            int frames = Math.Min(pcm16.Length / (sizeof(short) * channels), MaxFrames);
            if (frames == 0) return;

            // The block is zero-padded up to the next power of two for the radix-2 transform.
            int n = 1;
            while (n < frames) n <<= 1;
            var re = new double[n];
            var im = new double[n];
            for (int f = 0; f < frames; f++)
            {
                int sum = 0;
                for (int c = 0; c < channels; c++)
                {
                    int offset = (f * channels + c) * 2;
                    sum += (short)(pcm16[offset] | (pcm16[offset + 1] << 8));
                }
                // Channels are mixed to mono, then the Hann window tapers the block edges.
                double hann = 0.5 - 0.5 * Math.Cos(2 * Math.PI * f / Math.Max(1, frames - 1));
                re[f] = sum / (32768.0 * channels) * hann;
            }

            Transform(re, im);

            // Each output bin takes the mean magnitude of the FFT bins nearest its frequency; when
            // output bins are finer than FFT bins, the single nearest FFT bin is used.
            int half = n / 2;
            double scale = half / (double)Math.Max(1, spectrum.Length - 1);
            for (int i = 0; i < spectrum.Length; i++)
            {
                int lo = Math.Max(0, (int)Math.Ceiling((i - 0.5) * scale));
                int hi = Math.Min(half, (int)Math.Floor((i + 0.5) * scale));
                if (hi < lo) lo = hi = Math.Min(half, (int)Math.Round(i * scale));
                double total = 0;
                for (int k = lo; k <= hi; k++)
                    total += Math.Sqrt(re[k] * re[k] + im[k] * im[k]);
                spectrum[i] = (float)(total / (hi - lo + 1) * 2 / frames);
            }
        }

        /// <summary>
        /// In-place iterative radix-2 FFT; the length must be a power of two.
        /// </summary>
        private static void Transform(double[] re, double[] im)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j |= bit;
                if (i < j)
                {
                    (re[i], re[j]) = (re[j], re[i]);
                    (im[i], im[j]) = (im[j], im[i]);
                }
            }

            for (int len = 2; len <= n; len <<= 1)
            {
                double angle = -2 * Math.PI / len;
                for (int start = 0; start < n; start += len)
                {
                    for (int k = 0; k < len / 2; k++)
                    {
                        double wr = Math.Cos(angle * k), wi = Math.Sin(angle * k);
                        int a = start + k, b = a + len / 2;
                        double tr = re[b] * wr - im[b] * wi;
                        double ti = re[b] * wi + im[b] * wr;
                        re[b] = re[a] - tr;
                        im[b] = im[a] - ti;
                        re[a] += tr;
                        im[a] += ti;
                    }
                }
            }
        }
    }
}
