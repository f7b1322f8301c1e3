/*
 * Draws 64 spectrum bars as a starburst around a center ring, each bar made of a bright outward
 * line and a fainter inward line half as long. ProcessAudio weights the spectrum by frequency and
 * publishes it under _lock. Render copies it, eases _display toward it, normalizes to the loudest
 * bar, draws both lines per bar and then outlines the inner ring.
 */
using System;
using SDL2;

namespace draleZa.Plugins.Visualization
{
    /// <summary>
    /// Radial mirror visualization where spectrum bars radiate symmetrically from center.
    /// Bars have inner and outer radii, creating a starburst effect.
    /// </summary>
    public class RadialMirrorVisualizationPlugin : IVisualizationPlugin
    {
        public string Name => "Radial Mirror";
        public string Description => "Starburst radial spectrum with mirrored bars.";

        private const int BarCount = 64;
        /// <summary>
        /// For 64 bins this is 126, so at 44100 Hz bin 1 is 350 Hz and bin 63 is 22050 Hz.
        /// </summary>
        private const int SpectrumSize = BarCount * 2 - 2;
        private const float Smoothing = 0.22f;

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
                float eq = 1f + MathF.Log10(1f + freq / 400f);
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

            SDL.SDL_SetRenderDrawColor(renderer, 6, 6, 18, 255);
            SDL.SDL_RenderClear(renderer);

            int cx = width / 2;
            int cy = height / 2;
            // For a 600 px short side the ring radius is 75 and the longest bar 200.
            float innerR = Math.Min(width, height) / 8f;
            float maxOuter = Math.Min(width, height) / 3f;

            for (int i = 0; i < BarCount; i++)
            {
                // The 0.6 power makes quiet bars fill more of maxOuter than in the other views;
                // the loudest bar always reaches it.
                float len = MathF.Pow(Math.Clamp(_display[i] / max, 0, 1), 0.6f) * maxOuter;
                // There is no offset, so bar 0 points right and the bars step 5.625 degrees apart.
                float angle = 2 * MathF.PI * i / BarCount;

                float cos = MathF.Cos(angle);
                float sin = MathF.Sin(angle);

                int x1 = cx + (int)(innerR * cos);
                int y1 = cy + (int)(innerR * sin);
                int x2 = cx + (int)((innerR + len) * cos);
                int y2 = cy + (int)((innerR + len) * sin);

                // Mirror: draw inward for symmetry
                int x3 = cx + (int)(innerR * cos);
                int y3 = cy + (int)(innerR * sin);
                // The inward line can pass the center: with the numbers above, a full bar reaches
                // 100 px inward from radius 75, ending 25 px beyond the center on the opposite
                // side.
                int x4 = cx + (int)((innerR - len * 0.5f) * cos);
                int y4 = cy + (int)((innerR - len * 0.5f) * sin);

                float t = i / (float)(BarCount - 1);
                // Bar 0 is (0, 200, 255) and bar 63 is (255, 55, 100).
                byte r = (byte)(255 * t);
                byte g = (byte)(200 * (1 - t) + 55 * t);
                byte b = (byte)(100 + 155 * (1 - t));

                SDL.SDL_SetRenderDrawColor(renderer, r, g, b, 240);
                SDL.SDL_RenderDrawLine(renderer, x1, y1, x2, y2);

                // The inward line reuses the bar's color at alpha 120 instead of 240.
                SDL.SDL_SetRenderDrawColor(renderer, r, g, b, 120);
                SDL.SDL_RenderDrawLine(renderer, x3, y3, x4, y4);
            }

            SDL.SDL_SetRenderDrawColor(renderer, 50, 50, 70, 100);
            DrawCircle(renderer, cx, cy, (int)innerR);
        }

        private static void DrawCircle(IntPtr renderer, int cx, int cy, int r)
        {
            int prevX = cx + r;
            int prevY = cy;
            // 64 chords from angle 0 come back to (cx + r, cy), closing the ring.
            for (int i = 1; i <= 64; i++)
            {
                float angle = 2 * MathF.PI * i / 64;
                int px = cx + (int)(r * MathF.Cos(angle));
                int py = cy + (int)(r * MathF.Sin(angle));
                SDL.SDL_RenderDrawLine(renderer, prevX, prevY, px, py);
                prevX = px;
                prevY = py;
            }
        }
    }
}
