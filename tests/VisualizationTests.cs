/*
 * Tests the shared FFT and the visualization views with synthetic sine tones of known frequency. A
 * tone either goes straight through AudioFft, or through a view's ProcessAudio and Render into a
 * software renderer on an off-screen surface, and the checks then read spectrum bins or pixel
 * colours. Expected positions use the spectrum's linear mapping, bin = round(freq * 2 * (bins - 1)
 * / rate).
 */
using System.Runtime.InteropServices;
using draleZa.Plugins.Visualization;
using SDL2;
using Xunit;

namespace draleZa.Tests;

public class VisualizationTests
{
    private const int Rate = 44100, W = 640, H = 360;

    /// <summary>Interleaved little-endian PCM16 of a sine tone, the same on every channel.</summary>
    internal static byte[] Tone(double freq, int frames, int channels, double amplitude = 0.5)
    {
        var pcm = new byte[frames * channels * 2];
        for (int f = 0; f < frames; f++)
        {
            // Amplitude 0.5 gives peaks of 0.5 * 32767 = 16383.5, truncated to 16383 by the cast.
            short s = (short)(amplitude * short.MaxValue * Math.Sin(2 * Math.PI * freq * f / Rate));
            for (int c = 0; c < channels; c++)
                BitConverter.TryWriteBytes(pcm.AsSpan((f * channels + c) * 2), s);
        }
        return pcm;
    }

    private static int Peak(float[] spectrum) => Array.IndexOf(spectrum, spectrum.Max());

    [Fact]
    public void SpectrumPeaksInTheBinNearestTheToneAndIsZeroForSilence()
    {
        var spectrum = new float[64];
        foreach (double freq in new[] { 1000.0, 15000.0 })
        {
            // 1764 frames last 40 ms at 44100 Hz; AudioFft pads them to a 2048-point transform.
            AudioFft.ComputeMagnitudeSpectrum(Tone(freq, 1764, 2), 2, spectrum);
            // With 64 bins, 1000 Hz maps to round(1000 * 126 / 44100) = round(2.86) = 3, and 15000
            // Hz maps to round(42.86) = 43.
            Assert.Equal((int)Math.Round(freq * 2 * 63 / Rate), Peak(spectrum));
        }
        // 1764 stereo frames of zero bytes must give exactly zero in every bin.
        AudioFft.ComputeMagnitudeSpectrum(new byte[1764 * 4], 2, spectrum);
        Assert.All(spectrum, v => Assert.Equal(0f, v));
    }

    [Fact]
    public void MonoAndStereoOfTheSameToneGiveTheSameSpectrum()
    {
        float[] mono = new float[32], stereo = new float[32];
        AudioFft.ComputeMagnitudeSpectrum(Tone(3000, 2048, 1), 1, mono);
        // The channel sum is divided by the channel count, so two identical channels must match
        // the mono result within rounding.
        AudioFft.ComputeMagnitudeSpectrum(Tone(3000, 2048, 2), 2, stereo);
        for (int i = 0; i < 32; i++)
            Assert.Equal(mono[i], stereo[i], 1e-4f);
    }

    /// <summary>Renders the plugin into a software renderer on a surface; returns its ARGB pixels.</summary>
    private static int[] Draw(IVisualizationPlugin plugin, byte[] pcm, int frames = 3)
    {
        nint surface = SDL.SDL_CreateRGBSurfaceWithFormat(0, W, H, 32, SDL.SDL_PIXELFORMAT_ARGB8888);
        nint renderer = SDL.SDL_CreateSoftwareRenderer(surface);
        for (int i = 0; i < frames; i++)
        {
            plugin.ProcessAudio(pcm, Rate, 2);
            plugin.Render(renderer, W, H);
        }
        SDL.SDL_RenderPresent(renderer);
        // The surface struct is read back for its pixel pointer and pitch, and rows are copied one
        // by one because the pitch may exceed W * 4 bytes.
        var s = Marshal.PtrToStructure<SDL.SDL_Surface>(surface);
        var pixels = new int[W * H];
        for (int y = 0; y < H; y++)
            Marshal.Copy(s.pixels + y * s.pitch, pixels, y * W, W);
        SDL.SDL_DestroyRenderer(renderer);
        SDL.SDL_FreeSurface(surface);
        return pixels;
    }

    public static TheoryData<Type> Views() => new(typeof(BarVisualizationPlugin), typeof(CircularVisualizationPlugin),
        typeof(MirrorBarsVisualizationPlugin), typeof(ParticleVisualizationPlugin), typeof(PlasmaVisualizationPlugin),
        typeof(RadialMirrorVisualizationPlugin), typeof(SpectrumWaveVisualizationPlugin), typeof(WaveformVisualizationPlugin));

    [Theory]
    [MemberData(nameof(Views))]
    public void EachViewDrawsMoreThanItsBackgroundFromATone(Type view)
    {
        var pixels = Draw((IVisualizationPlugin)Activator.CreateInstance(view)!, Tone(1000, 1764, 2));
        // A view that drew nothing over its background would leave a single distinct colour.
        Assert.True(pixels.Distinct().Count() > 1, "only the background was drawn");
    }

    // The bar geometry follows each view's own layout: padding = width / padDivisor, gap = drawW / gapDivisor.
    [Theory]
    [InlineData(typeof(BarVisualizationPlugin), 32, 12, 256)]
    [InlineData(typeof(MirrorBarsVisualizationPlugin), 48, 16, 48 * 6)]
    public void TheTallestBarIsTheOneOfTheTonesBin(Type view, int bars, int padDivisor, int gapDivisor)
    {
        var pixels = Draw((IVisualizationPlugin)Activator.CreateInstance(view)!, Tone(1000, 1764, 2));
        // The corner pixel is taken as the background, and a column's height is its count of
        // non-background pixels.
        int background = pixels[0];
        int Height(int x) => Enumerable.Range(0, H).Count(y => pixels[y * W + x] != background);
        int tallestX = Enumerable.Range(0, W).MaxBy(Height);

        // For the bar view, padX is 53, drawW is 534 and gap is 2, so barW is (534 - 62) / 32 =
        // 14. The tone falls in bin round(1000 * 62 / 44100) = 1, so the tallest column must lie
        // in 69..82.
        int padX = W / padDivisor, drawW = W - 2 * padX, gap = Math.Max(2, drawW / gapDivisor);
        int barW = (drawW - gap * (bars - 1)) / bars;
        int toneBin = (int)Math.Round(1000.0 * (2 * bars - 2) / Rate);
        Assert.InRange(tallestX, padX + toneBin * (barW + gap), padX + toneBin * (barW + gap) + barW - 1);
    }

    [Fact]
    public void WaveformTracesDifferForLoudAndSilentAudio()
    {
        var loud = Draw(new WaveformVisualizationPlugin(), Tone(500, 1764, 2, 0.9), 1);
        var silent = Draw(new WaveformVisualizationPlugin(), new byte[1764 * 4], 1);
        // At amplitude 0.9 the trace must leave the silent line somewhere in the frame.
        Assert.NotEqual(loud, silent);
    }

    [Fact]
    public void SpectrumWaveDrawsItsNewestHistoryRowInRedGreenBlueOrder()
    {
        // The newest row is red 40, green 110, blue 100, and stands above the live wave at the tone's bin.
        var pixels = Draw(new SpectrumWaveVisualizationPlugin(), Tone(1000, 1764, 2));
        // The mask drops the alpha byte, so only the red, green and blue channels are compared.
        Assert.Contains(pixels, p => (p & 0xFFFFFF) == 0x286E64);
    }
}
