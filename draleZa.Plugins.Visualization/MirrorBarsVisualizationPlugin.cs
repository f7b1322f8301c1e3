/*
 * Draws 48 spectrum bars that extend up and down from a horizontal center line. ProcessAudio
 * weights the spectrum by frequency and stores it under _lock. Render takes a copy under the lock,
 * smooths it into _display, scales each bar to the loudest, fills an upper rectangle and a
 * mirrored lower one per bar, and finally draws the center line over them.
 */
using System;
using SDL2;

namespace draleZa.Plugins.Visualization
{
    /// <summary>
    /// Symmetrical mirror bars visualization from center line.
    /// </summary>
    public class MirrorBarsVisualizationPlugin : IVisualizationPlugin
    {
        public string Name => "Mirror Bars";
        public string Description => "Symmetrical bars mirrored from center line.";

        private const int BarCount = 48;
        /// <summary>
        /// With 48 bins this is 94, so bin i stands for i * sampleRate / 94 Hz in the weighting
        /// below.
        /// </summary>
        private const int SpectrumSize = BarCount * 2 - 2;
        private const float Smoothing = 0.28f;

        private readonly float[] _spectrum = new float[BarCount];
        private readonly float[] _display = new float[BarCount];
        private readonly object _lock = new();

        public void ProcessAudio(ReadOnlySpan<byte> pcm16, int sampleRate, int channels)
        {
            float[] spectrum = new float[BarCount];
            AudioFft.ComputeMagnitudeSpectrum(pcm16, channels, spectrum);

            for (int i = 0; i < spectrum.Length; i++)
            {
                float freq = i * (float)sampleRate / SpectrumSize;
                float eq = 1f + MathF.Log10(1f + freq / 500f);
                spectrum[i] *= eq;
            }

            lock (_lock)
            {
                for (int i = 0; i < BarCount; i++)
                    _spectrum[i] = spectrum[i];
            }
        }

        public void Render(IntPtr renderer, int width, int height)
        {
            float[] snapshot;
            lock (_lock)
            {
                snapshot = (float[])_spectrum.Clone();
            }

            float max = 0.001f;
            for (int i = 0; i < BarCount; i++)
            {
                _display[i] += (snapshot[i] - _display[i]) * Smoothing;
                if (_display[i] > max) max = _display[i];
            }

            SDL.SDL_SetRenderDrawColor(renderer, 12, 8, 20, 255);
            SDL.SDL_RenderClear(renderer);

            int center = height / 2;
            int padX = width / 16;
            int drawW = width - padX * 2;
            int maxBar = height / 3;
            // At width 1280: padX is 80, drawW 1120, gap max(2, 1120 / 288) = 3, and barW (1120 -
            // 141) / 48 = 20.
            int gap = Math.Max(2, drawW / (BarCount * 6));
            int barW = (drawW - gap * (BarCount - 1)) / BarCount;

            for (int i = 0; i < BarCount; i++)
            {
                // The 0.65 power bends the curve more than 0.7, so quiet bars look taller; the
                // loudest still reaches maxBar, which is height / 3.
                int h = (int)(MathF.Pow(Math.Clamp(_display[i] / max, 0, 1), 0.65f) * maxBar);

                int x = padX + i * (barW + gap);

                float t = i / (float)(BarCount - 1);
                // Bar 0 is (50, 200, 180) and bar 47 is (255, 100, 80), fading from green-cyan to
                // red.
                byte r = (byte)(50 + 205 * t);
                byte g = (byte)(200 - 100 * t);
                byte b = (byte)(80 + 100 * (1 - t));

                // Upper half
                var rect1 = new SDL.SDL_Rect { x = x, y = center - h, w = barW, h = h };
                SDL.SDL_SetRenderDrawColor(renderer, r, g, b, 230);
                SDL.SDL_RenderFillRect(renderer, ref rect1);

                // Mirrored lower half
                var rect2 = new SDL.SDL_Rect { x = x, y = center, w = barW, h = h };
                // The lower half uses the same color at alpha 120 instead of 230, and both halves
                // share height h, so they meet at the center line.
                SDL.SDL_SetRenderDrawColor(renderer, r, g, b, 120);
                SDL.SDL_RenderFillRect(renderer, ref rect2);
            }

            // Center line
            SDL.SDL_SetRenderDrawColor(renderer, 60, 60, 80, 160);
            SDL.SDL_RenderDrawLine(renderer, padX, center, width - padX, center);
        }
    }
}
