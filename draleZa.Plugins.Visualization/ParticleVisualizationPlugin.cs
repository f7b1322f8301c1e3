/*
 * Animates 200 particles that burst from the window center, tinted and sped up by the loudness of
 * three frequency bands. ProcessAudio only stores the raw spectrum under _lock, with no frequency
 * weighting. Render copies it, smooths it, folds it into bass, mid and treble levels, then moves,
 * ages, respawns and draws each particle before drawing a center ring sized by overall energy.
 * Particle state lives in parallel arrays indexed by slot and is touched only by Render.
 */
using System;
using SDL2;

namespace draleZa.Plugins.Visualization
{
    /// <summary>
    /// Particle visualization reacting to audio frequency bands.
    /// </summary>
    public class ParticleVisualizationPlugin : IVisualizationPlugin
    {
        public string Name => "Particles";
        public string Description => "Reactive particle field driven by frequency bands.";

        private const int BinCount = 32;
        private const int SpectrumSize = BinCount * 2 - 2;
        private const int ParticleCount = 200;
        /// <summary>
        /// At 0.15 the bands react slowly, closing 15% of the gap per frame.
        /// </summary>
        private const float Smoothing = 0.15f;

        private readonly float[] _spectrum = new float[BinCount];
        private readonly float[] _display = new float[BinCount];
        private readonly object _lock = new();

        /// <summary>
        /// Slot i's position, velocity and remaining life sit at index i of these arrays; every
        /// _life starts at 0, so the first Render spawns all 200 slots.
        /// </summary>
        private readonly float[] _px = new float[ParticleCount];
        private readonly float[] _py = new float[ParticleCount];
        private readonly float[] _vx = new float[ParticleCount];
        private readonly float[] _vy = new float[ParticleCount];
        private readonly float[] _life = new float[ParticleCount];
        private readonly Random _rng = new();
        private int _w, _h;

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
            _w = width;
            _h = height;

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

            // Bass (bins 0-3), Mid (4-15), Treble (16+)
            float bass = 0, mid = 0, treble = 0;
            for (int i = 0; i < 4; i++) bass += _display[i];
            for (int i = 4; i < 16; i++) mid += _display[i];
            for (int i = 16; i < BinCount; i++) treble += _display[i];
            // Every _display value is at most max, so each band average ends up between 0 and 1,
            // and so does energy.
            bass /= 4f * max;
            mid /= 12f * max;
            treble /= 16f * max;

            SDL.SDL_SetRenderDrawColor(renderer, 5, 5, 15, 255);
            SDL.SDL_RenderClear(renderer);

            int centerX = width / 2;
            int centerY = height / 2;

            // Overall energy drives particle speed, lifetime and ring size
            float energy = (bass + mid + treble) / 3f;

            for (int i = 0; i < ParticleCount; i++)
            {
                // A slot respawns at the start of the frame after its life runs out, at the center
                // and heading in a random direction.
                if (_life[i] <= 0)
                {
                    float angle = (float)(_rng.NextDouble() * Math.PI * 2);
                    // Speed is 0.5 to 2.5 px per frame, plus up to 4 more at full energy.
                    float pspeed = 0.5f + (float)_rng.NextDouble() * 2f + energy * 4;
                    _px[i] = centerX;
                    _py[i] = centerY;
                    _vx[i] = MathF.Cos(angle) * pspeed;
                    _vy[i] = MathF.Sin(angle) * pspeed;
                    _life[i] = 1.0f;
                }

                _px[i] += _vx[i];
                _py[i] += _vy[i];
                // Decay runs from 0.008 per frame in silence, about 125 frames of life, to 0.018
                // at full energy, about 56 frames.
                _life[i] -= 0.008f + energy * 0.01f;

                // Wrap
                if (_px[i] < 0) _px[i] += width;
                // A particle leaving one edge reappears at the opposite edge rather than dying.
                if (_px[i] >= width) _px[i] -= width;
                if (_py[i] < 0) _py[i] += height;
                if (_py[i] >= height) _py[i] -= height;

                // Color based on frequency and life
                float brightness = _life[i];
                // Each channel sits at its base (80, 60, 120) when its band or the life is 0 and
                // reaches 255 when both are 1.
                byte r = (byte)(80 + 175 * bass * brightness);
                byte g = (byte)(60 + 195 * mid * brightness);
                byte b = (byte)(120 + 135 * treble * brightness);
                // Life can go slightly below 0 before the slot respawns, so the alpha is clamped
                // at 0.
                byte a = (byte)(255 * Math.Max(0f, brightness));

                SDL.SDL_SetRenderDrawColor(renderer, r, g, b, a);
                SDL.SDL_RenderDrawPoint(renderer, (int)_px[i], (int)_py[i]);

                // Draw trail
                if (_life[i] > 0.3f)
                    SDL.SDL_RenderDrawPoint(renderer, (int)(_px[i] - _vx[i]), (int)(_py[i] - _vy[i]));
            }

            // Center ring glow
            int ringR = (int)(20 + energy * 60);
            // The ring radius goes from 20 px in silence to 80 px at full energy.
            SDL.SDL_SetRenderDrawColor(renderer, 60, 80, 120, 80);
            DrawCircle(renderer, centerX, centerY, ringR);
        }

        private static void DrawCircle(IntPtr renderer, int cx, int cy, int r)
        {
            int prevX = cx + r;
            int prevY = cy;
            // Here 48 chords close the outline; step 48 lands back on (cx + r, cy).
            for (int i = 1; i <= 48; i++)
            {
                float angle = 2 * MathF.PI * i / 48;
                int px = cx + (int)(r * MathF.Cos(angle));
                int py = cy + (int)(r * MathF.Sin(angle));
                SDL.SDL_RenderDrawLine(renderer, prevX, prevY, px, py);
                prevX = px;
                prevY = py;
            }
        }
    }
}
