/*
 * Keeps the last 80 rendered spectrum frames in a ring buffer and draws them side by side as small
 * curves, oldest at the left, with the current frame drawn across the full width on top.
 * ProcessAudio weights and stores the spectrum under _lock. Render copies it, smooths it into
 * _display, writes the normalized frame into the next history row and then draws every row and the
 * live curve. History advances once per Render, not per audio block, so the scroll speed follows
 * the frame rate.
 */
using System;
using SDL2;

namespace draleZa.Plugins.Visualization
{
    /// <summary>
    /// Spectrum wave visualization — spectrum history displayed as a scrolling wave landscape.
    /// </summary>
    public class SpectrumWaveVisualizationPlugin : IVisualizationPlugin
    {
        public string Name => "Spectrum Wave";
        public string Description => "Rolling wave landscape from frequency spectrum.";

        private const int BinCount = 64;
        private const int SpectrumSize = BinCount * 2 - 2;
        private const float Smoothing = 0.2f;
        private const int HistoryLen = 80;

        private readonly float[] _spectrum = new float[BinCount];
        private readonly float[] _display = new float[BinCount];
        /// <summary>
        /// Each row holds one frame's 64 values divided by that frame's max, so rows are scaled
        /// independently of each other.
        /// </summary>
        private readonly float[][] _history = new float[HistoryLen][];
        /// <summary>
        /// Next row to overwrite; right after a write it points at the oldest row.
        /// </summary>
        private int _historyIndex;
        private readonly object _lock = new();

        public SpectrumWaveVisualizationPlugin()
        {
            // Rows are allocated once here and overwritten in place, so Render allocates no new
            // rows.
            for (int i = 0; i < HistoryLen; i++)
                _history[i] = new float[BinCount];
        }

        public void ProcessAudio(ReadOnlySpan<byte> pcm16, int sampleRate, int channels)
        {
            float[] spectrum = new float[BinCount];
            AudioFft.ComputeMagnitudeSpectrum(pcm16, channels, spectrum);

            for (int i = 0; i < spectrum.Length; i++)
            {
                float freq = i * (float)sampleRate / SpectrumSize;
                float eq = 1f + MathF.Log10(1f + freq / 500f);
                spectrum[i] *= eq;
            }

            lock (_lock)
            {
                for (int i = 0; i < BinCount; i++)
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
            for (int i = 0; i < BinCount; i++)
            {
                _display[i] += (snapshot[i] - _display[i]) * Smoothing;
                if (_display[i] > max) max = _display[i];
            }

            // Push to history
            var cur = _history[_historyIndex];
            for (int i = 0; i < BinCount; i++)
                cur[i] = _display[i] / max;

            // With 80 rows, index 79 wraps back to 0.
            _historyIndex = (_historyIndex + 1) % HistoryLen;

            SDL.SDL_SetRenderDrawColor(renderer, 8, 8, 20, 255);
            SDL.SDL_RenderClear(renderer);

            int baseY = height / 2;
            int drawW = width - 40;
            int startX = 20;
            // At width 1000, drawW is 960 and each history row gets a 12 px slot.
            float rowW = drawW / (float)HistoryLen;

            // Draw from oldest to newest (rolling)
            for (int h = 0; h < HistoryLen; h++)
            {
                // h = 0 is the oldest row and h = 79 the one just written, so newer rows are drawn
                // later and further right.
                int idx = (_historyIndex + h) % HistoryLen;
                float[] bins = _history[idx];

                // The oldest row is (220, 30, 220) at alpha 255 and the newest (40, 110, 100) at
                // alpha 200.
                float t = h / (float)(HistoryLen - 1);
                byte red = (byte)(40 + 180 * (1 - t));
                byte green = (byte)(30 + 80 * t);
                byte blue = (byte)(100 + 120 * (1 - t));
                byte alpha = (byte)(200 + 55 * (1 - t));

                int xBase = startX + (int)(h * rowW);

                for (int i = 0; i < BinCount - 1; i++)
                {
                    float v1 = Math.Clamp(bins[i], 0, 1);
                    float v2 = Math.Clamp(bins[i + 1], 0, 1);

                    // History peaks rise at most 35% of the window height above baseY.
                    int y1 = baseY - (int)(v1 * height * 0.35f);
                    int y2 = baseY - (int)(v2 * height * 0.35f);
                    // Each row's 64 bins are squeezed into its rowW-wide slot.
                    int x1 = xBase + (int)(i * rowW / BinCount);
                    int x2 = xBase + (int)((i + 1) * rowW / BinCount);

                    SDL.SDL_SetRenderDrawColor(renderer, red, green, blue, alpha);
                    SDL.SDL_RenderDrawLine(renderer, x1, y1, x2, y2);
                }
            }

            // Draw current frame as bright wave on top
            SDL.SDL_SetRenderDrawColor(renderer, 120, 255, 220, 255);
            int prevX = startX;
            int prevY = baseY;
            for (int i = 0; i < BinCount; i++)
            {
                // The live wave uses the full drawW and a 0.4 height factor, so it stands above the
                // 0.35-scaled history rows.
                float v = Math.Clamp(_display[i] / max, 0, 1);
                // Integer division spreads the 64 points from startX to startX + drawW; at width
                // 1000, bin 63 lands at 980.
                int x = startX + i * drawW / (BinCount - 1);
                int y = baseY - (int)(v * height * 0.4f);
                // The first point only seeds prevX and prevY, so no line is drawn from the start
                // position.
                if (i > 0)
                    SDL.SDL_RenderDrawLine(renderer, prevX, prevY, x, y);
                prevX = x; prevY = y;
            }
        }
    }
}
