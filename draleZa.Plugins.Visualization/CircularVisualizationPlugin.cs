/*
 * Draws 48 spectrum bars as lines radiating from a ring at the window center. ProcessAudio
 * computes and log-weights the spectrum and publishes it under _lock. Render copies it under the
 * same lock, eases _display toward it, normalizes to the loudest bar and draws each bar outward
 * from the ring, then outlines the ring with DrawCircle. _display and DrawCircle are used only
 * from Render.
 */
using System;
using SDL2;

namespace draleZa.Plugins.Visualization
{
    /// <summary>
    /// Circular visualization where spectrum bars radiate from a center point.
    /// </summary>
    public class CircularVisualizationPlugin : IVisualizationPlugin
    {
        public string Name => "Circular Bars";
        public string Description => "Circular FFT-based frequency visualization.";

        private const int BarCount = 48;
        private const int SpectrumSize = BarCount * 2 - 2;
        private const float Smoothing = 0.25f;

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
                // The 400 Hz divisor lifts highs a little more than 500 would: at 48000 Hz and
                // SpectrumSize 94, bin 47 (24000 Hz) gets 1 + log10(61), about 2.79.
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
                // A quarter of the gap to the new value is closed per frame, so the bars settle a
                // little slower than at 0.3.
                _display[i] += (snapshot[i] - _display[i]) * Smoothing;
                if (_display[i] > max) max = _display[i];
            }

            SDL.SDL_SetRenderDrawColor(renderer, 10, 10, 14, 255);
            SDL.SDL_RenderClear(renderer);

            int cx = width / 2;
            int cy = height / 2;
            // For an 800x600 window the ring radius is 120 and the longest bar 171, so its tip
            // stays 291 px from the center, inside the 300 px half height.
            float radius = Math.Min(width, height) / 5f;
            float barMaxLen = Math.Min(width, height) / 3.5f;

            for (int i = 0; i < BarCount; i++)
            {
                float len = MathF.Pow(Math.Clamp(_display[i] / max, 0, 1), 0.7f) * barMaxLen;
                // The -PI/2 offset puts bar 0 straight up; with SDL's downward y axis, rising
                // angles then go clockwise, 7.5 degrees per bar.
                float angle = 2 * MathF.PI * i / BarCount - MathF.PI / 2;

                float cos = MathF.Cos(angle);
                float sin = MathF.Sin(angle);

                int x1 = cx + (int)(radius * cos);
                int y1 = cy + (int)(radius * sin);
                int x2 = cx + (int)((radius + len) * cos);
                int y2 = cy + (int)((radius + len) * sin);

                float t = i / (float)(BarCount - 1);
                byte r = (byte)(60 + 195 * t);
                byte g = (byte)(220 * (1 - t));
                byte b = (byte)(180 + 75 * t);

                SDL.SDL_SetRenderDrawColor(renderer, r, g, b, 230);
                SDL.SDL_RenderDrawLine(renderer, x1, y1, x2, y2);
            }

            SDL.SDL_SetRenderDrawColor(renderer, 40, 40, 50, 120);
            // The ring is drawn after the bars so its outline sits over their roots.
            DrawCircle(renderer, cx, cy, (int)radius);
        }

        private static void DrawCircle(IntPtr renderer, int cx, int cy, int r)
        {
            // The polyline starts at angle 0, at (cx + r, cy); step 64 returns to angle 2*PI, so
            // 64 chords close the loop.
            int prevX = cx + r;
            int prevY = cy;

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
