/*
 * Fills the window with a grid of colored cells whose shade comes from summed sine waves, animated
 * by a phase that bass speeds up. ProcessAudio stores the raw spectrum under _lock. Render copies
 * it, smooths it, reduces it to bass, mid and treble levels, advances _time and computes one value
 * per cell, mapping it to a color tinted by the bands.
 */
using System;
using SDL2;

namespace draleZa.Plugins.Visualization
{
    /// <summary>
    /// Plasma visualization using sine-wave interference patterns driven by audio.
    /// </summary>
    public class PlasmaVisualizationPlugin : IVisualizationPlugin
    {
        public string Name => "Plasma";
        public string Description => "Sine-wave plasma field modulated by spectrum.";

        private const int BinCount = 32;
        private const int SpectrumSize = BinCount * 2 - 2;
        private const float Smoothing = 0.18f;
        private const int CellSize = 12;

        private readonly float[] _spectrum = new float[BinCount];
        private readonly float[] _display = new float[BinCount];
        private readonly object _lock = new();
        /// <summary>
        /// Animation phase, advanced once per Render and never reset.
        /// </summary>
        private float _time;

        public void ProcessAudio(ReadOnlySpan<byte> pcm16, int sampleRate, int channels)
        {
            float[] spectrum = new float[BinCount];
            AudioFft.ComputeMagnitudeSpectrum(pcm16, channels, spectrum);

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

            float bass = 0, mid = 0, treble = 0;
            for (int i = 0; i < 4; i++) bass += _display[i];
            for (int i = 4; i < 16; i++) mid += _display[i];
            for (int i = 16; i < BinCount; i++) treble += _display[i];
            // Each band is an average divided by max, so it stays within 0 to 1.
            bass /= 4f * max;
            mid /= 12f * max;
            treble /= 16f * max;

            // The phase advances 0.03 per frame in silence and up to 0.08 at full bass.
            _time += 0.03f + bass * 0.05f;

            SDL.SDL_SetRenderDrawColor(renderer, 0, 0, 0, 255);
            SDL.SDL_RenderClear(renderer);

            int cols = width / CellSize;
            int rows = height / CellSize;
            // Leftover pixels are split evenly as margins: width 1000 gives 83 columns covering
            // 996 px, with offX 2.
            int offX = (width - cols * CellSize) / 2;
            int offY = (height - rows * CellSize) / 2;

            for (int row = 0; row < rows; row++)
            {
                for (int col = 0; col < cols; col++)
                {
                    // Grid coordinates are normalized to 0 up to just below 1, independent of cell
                    // count.
                    float x = col / (float)cols;
                    float y = row / (float)rows;

                    // The fourth term depends on distance from (0.5, 0.5), giving rings that move
                    // outward as _time grows.
                    float v = MathF.Sin(x * 10f + _time)
                            + MathF.Sin(y * 8f - _time * 1.3f)
                            + MathF.Sin((x + y) * 6 + _time * 0.7f)
                            + MathF.Sin(MathF.Sqrt((x - 0.5f) * (x - 0.5f) + (y - 0.5f) * (y - 0.5f)) * 15f - _time * 2f);

                    // Mid and treble add two more waves of size up to 2 each, so v can range from
                    // -8 to 8.
                    v += mid * 2f * MathF.Sin(x * 5f + _time * 2f);
                    v += treble * 2f * MathF.Cos(y * 5f - _time * 1.5f);

                    // This maps -5..5 onto 0..1 and clamps the rest; v = 2 gives 0.7.
                    v = Math.Clamp(v / 5f * 0.5f + 0.5f, 0, 1);

                    // With silent bands the channels cap at half of 255 red, 30% of 180 green and
                    // 40% of 220 blue; full bands open them to 255, 180 and 220.
                    byte rr = (byte)(v * 255 * (0.5f + bass * 0.5f));
                    byte gg = (byte)(v * 180 * (0.3f + mid * 0.7f));
                    byte bb = (byte)(v * 220 * (0.4f + treble * 0.6f));

                    var cellRect = new SDL.SDL_Rect
                    {
                        x = offX + col * CellSize,
                        y = offY + row * CellSize,
                        w = CellSize, h = CellSize
                    };
                    SDL.SDL_SetRenderDrawColor(renderer, rr, gg, bb, 255);
                    SDL.SDL_RenderFillRect(renderer, ref cellRect);
                }
            }
        }
    }
}
