/*
 * Draws the left and right channels of the latest 16-bit PCM block as two oscilloscope traces, one
 * above and one below the window center. ProcessAudio decodes up to 512 frames into an interleaved
 * left/right buffer under _lock, duplicating mono into both slots. Render copies that buffer under
 * the lock and draws each channel through DrawChannel.
 */
using System;
using SDL2;

namespace draleZa.Plugins.Visualization
{
    /// <summary>
    /// Waveform visualization - draws interleaved stereo PCM16 samples.
    /// </summary>
    public class WaveformVisualizationPlugin : IVisualizationPlugin
    {
        public string Name => "Waveform";
        public string Description => "Stereo waveform oscilloscope visualization.";

        private const int SampleCount = 512;

        /// <summary>
        /// Interleaved left, right pairs for 512 frames; a block shorter than 512 frames leaves the
        /// later slots holding values from earlier blocks.
        /// </summary>
        private readonly short[] _samples = new short[SampleCount * 2];
        private readonly object _lock = new();

        public void ProcessAudio(ReadOnlySpan<byte> pcm16, int sampleRate, int channels)
        {
            // Each frame takes 2 bytes per channel, so 4096 bytes of stereo data give 1024 frames,
            // capped to 512.
            int frames = Math.Min(SampleCount, pcm16.Length / (sizeof(short) * channels));
            lock (_lock)
            {
                for (int i = 0; i < frames; i++)
                {
                    _samples[i * 2] = ReadSample(pcm16, i, 0, channels);
                    _samples[i * 2 + 1] = channels > 1 ? ReadSample(pcm16, i, 1, channels) : _samples[i * 2];
                }
            }
        }

        public void Render(IntPtr renderer, int width, int height)
        {
            short[] snapshot;
            lock (_lock)
            {
                snapshot = (short[])_samples.Clone();
            }

            SDL.SDL_SetRenderDrawColor(renderer, 10, 10, 14, 255);
            SDL.SDL_RenderClear(renderer);

            int center = height / 2;
            int startX = width / 12;
            int drawableW = width - startX * 2;

            SDL.SDL_SetRenderDrawColor(renderer, 80, 220, 255, 220);
            // Each trace gets height / 4 and sits height / 8 from the center, so the left trace
            // fills the quarter above center and the right the quarter below.
            DrawChannel(renderer, snapshot, 0, startX, center - height / 8, drawableW, height / 4);

            SDL.SDL_SetRenderDrawColor(renderer, 255, 80, 220, 220);
            DrawChannel(renderer, snapshot, 1, startX, center + height / 8, drawableW, height / 4);
        }

        private static void DrawChannel(IntPtr renderer, short[] samples, int channel, int offsetX, int centerY, int drawW, int drawH)
        {
            int frames = samples.Length / 2;
            int prevX = offsetX;
            int prevY = centerY;

            for (int i = 0; i < frames; i++)
            {
                // Dividing by 32768 maps samples to -1 up to just below 1; at height 800 a sample
                // of -32768 lands 100 px below its trace's center line.
                float v = samples[i * 2 + channel] / 32768f;
                // x runs from offsetX to just short of offsetX + drawW, since i / frames stays
                // below 1.
                int x = offsetX + (int)((i / (double)frames) * drawW);
                int y = centerY - (int)(v * drawH / 2f);
                if (i > 0)
                    SDL.SDL_RenderDrawLine(renderer, prevX, prevY, x, y);
                prevX = x;
                prevY = y;
            }
        }

        private static short ReadSample(ReadOnlySpan<byte> pcm16, int frame, int channel, int channels)
        {
            int offset = (frame * channels + channel) * 2;
            if (offset + 1 >= pcm16.Length)
                return 0;
            // Samples are little-endian: the low byte comes first and the cast to short restores
            // the sign, so bytes 0x00, 0x80 give -32768.
            return (short)(pcm16[offset] | (pcm16[offset + 1] << 8));
        }
    }
}
