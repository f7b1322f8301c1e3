/*
 * Draws 32 vertical bars from an audio spectrum with SDL. ProcessAudio fills a fresh array through
 * AudioFft, boosts higher bins with a log curve and copies the result under _lock into _spectrum.
 * Render clones that array under the same lock, eases _display toward it, scales every bar against
 * the loudest one and fills one colored rectangle per bar. _display is touched only by Render, so
 * it needs no lock.
 */
using System;
using SDL2;

namespace draleZa.Plugins.Visualization
{
    /// <summary>
    /// Smooth FFT-based frequency bar visualization (enhanced from basic Bars).
    /// </summary>
    public class BarVisualizationPlugin : IVisualizationPlugin
    {
        public string Name => "Frequency Bars";
        public string Description => "FFT-based frequency bar visualization.";

        private const int BarCount = 32;
        /// <summary>
        /// Bin i is treated as i * sampleRate / SpectrumSize Hz; with 32 bins this is 62, so at
        /// 48000 Hz bin 31 lands at 24000 Hz.
        /// </summary>
        private const int SpectrumSize = BarCount * 2 - 2;
        private const float Smoothing = 0.3f;

        private readonly float[] _spectrum = new float[BarCount];
        private readonly float[] _display = new float[BarCount];
        private int _sampleRate;
        private readonly object _lock = new();

        public void ProcessAudio(ReadOnlySpan<byte> pcm16, int sampleRate, int channels)
        {
            _sampleRate = sampleRate;
            float[] spectrum = new float[BarCount];
            AudioFft.ComputeMagnitudeSpectrum(pcm16, channels, spectrum);

            for (int i = 0; i < spectrum.Length; i++)
            {
                float freq = i * (float)sampleRate / SpectrumSize;
                // Gain grows with frequency: bin 0 keeps 1.0, bin 1 at 48000 Hz (about 774 Hz)
                // gets about 1.41, and bin 31 (24000 Hz) about 2.69.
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

            // The small floor keeps the division in the bar height finite when every bar is zero.
            float max = 0.001f;
            for (int i = 0; i < BarCount; i++)
            {
                // Each frame moves a bar 30% of the way to its target, so starting from 0 toward a
                // steady 1 it reads 0.3, then 0.51.
                _display[i] += (snapshot[i] - _display[i]) * Smoothing;
                if (_display[i] > max) max = _display[i];
            }

            SDL.SDL_SetRenderDrawColor(renderer, 10, 10, 14, 255);
            SDL.SDL_RenderClear(renderer);

            int padX = width / 12;
            int padY = height / 5;
            int drawW = width - padX * 2;
            int drawH = height - padY * 2;
            // At width 1200: padX is 100, drawW 1000, gap max(2, 3) = 3, and barW (1000 - 93) / 32
            // = 28.
            int gap = Math.Max(2, drawW / 256);
            int barW = (drawW - gap * (BarCount - 1)) / BarCount;

            for (int i = 0; i < BarCount; i++)
            {
                // The loudest bar always reaches drawH; the 0.7 power lifts quiet ones, so a bar
                // at a quarter of max draws at about 38% height.
                float h = MathF.Pow(Math.Clamp(_display[i] / max, 0, 1), 0.7f) * drawH;
                int x = padX + i * (barW + gap);
                // Bars grow upward from a baseline padY above the bottom edge.
                int y = height - padY - (int)h;

                // Colors run from (60, 220, 180) at bar 0 to (255, 0, 255) at bar 31.
                float t = i / (float)(BarCount - 1);
                byte r = (byte)(60 + 195 * t);
                byte g = (byte)(220 * (1 - t));
                byte b = (byte)(180 + 75 * t);

                var rect = new SDL.SDL_Rect { x = x, y = y, w = barW, h = (int)h };
                SDL.SDL_SetRenderDrawColor(renderer, r, g, b, 230);
                SDL.SDL_RenderFillRect(renderer, ref rect);
            }
        }
    }
}
