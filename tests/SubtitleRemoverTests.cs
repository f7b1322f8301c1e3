using System.Runtime.InteropServices;
using draleZa.Plugins.SubtitleRemover;
using Xunit;

namespace draleZa.Tests;

public class SubtitleRemoverFilterTests
{
    private const int W = 160, H = 120;

    /// <summary>A yuv420p frame whose rows darken downwards, with bright "text" on the given rows.</summary>
    private static byte[] Frame(params int[] textRows)
    {
        var frame = new byte[W * H * 3 / 2];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
                frame[y * W + x] = (byte)(200 - y);
        foreach (int y in textRows)
            for (int x = 40; x < 120; x += 2)
                frame[y * W + x] = 235;
        Array.Fill(frame, (byte)128, W * H, W * H / 2);
        return frame;
    }

    private static byte[] Filter(SubtitleRemoverPlugin plugin, byte[] frame)
    {
        var copy = (byte[])frame.Clone();
        var handle = GCHandle.Alloc(copy, GCHandleType.Pinned);
        try
        {
            nint y = handle.AddrOfPinnedObject(), u = y + W * H, v = u + W * H / 4;
            plugin.FilterFrame(y, u, v, W, H, W, W / 2);
        }
        finally
        {
            handle.Free();
        }
        return copy;
    }

    private static byte Luma(byte[] frame, int x, int y) => frame[y * W + x];

    [Fact]
    public void TheBottomBandIsErasedBetweenTheRowsAboveAndBelow()
    {
        // 12 % of 120 rows is a 14-row band, 2 % lifts it by 2: rows 104..117.
        var before = Frame(106, 110, 115);
        var after = Filter(new SubtitleRemoverPlugin(), before);
        for (int y = 0; y < H; y++)
        {
            for (int x = 0; x < W; x++)
            {
                if (y < 104 || y > 117)
                    Assert.Equal(Luma(before, x, y), Luma(after, x, y));
                else
                    Assert.InRange(Luma(after, x, y), Luma(before, x, 118), Luma(before, x, 103));
            }
        }
    }

    [Fact]
    public void ZeroMarginFillsTheBandFromTheRowAbove()
    {
        var plugin = new SubtitleRemoverPlugin();
        Assert.True(plugin.SetOption("margines", "0"));
        var after = Filter(plugin, Frame(110, 119));
        for (int y = 106; y < H; y++)
            for (int x = 0; x < W; x++)
                Assert.Equal(Luma(after, x, 105), Luma(after, x, y));
    }

    [Fact]
    public void WithoutEmbeddedErasingTheFrameIsUntouched()
    {
        var plugin = new SubtitleRemoverPlugin();
        Assert.True(plugin.SetOption("wbudowane", "nie"));
        var before = Frame(110);
        Assert.Equal(before, Filter(plugin, before));
    }

    [Fact]
    public void SetOptionRefusesValuesOutsideItsRulesAndAHigherBandErasesMore()
    {
        var plugin = new SubtitleRemoverPlugin();
        Assert.False(plugin.SetOption("wysokosc", "abc"));
        Assert.False(plugin.SetOption("wysokosc", "99"));
        Assert.False(plugin.SetOption("wlaczone", "maybe"));
        Assert.False(plugin.SetOption("nieznany", "tak"));
        Assert.Equal("12", plugin.GetOption("wysokosc"));
        Assert.Equal("nie", plugin.GetOption("wlaczone"));

        // Row 90 lies above the 12 % band; at 25 % the band is 30 rows high, rows 88..117.
        var before = Frame(90);
        Assert.Equal(235, Filter(plugin, before)[90 * W + 40]);
        Assert.True(plugin.SetOption("wysokosc", "25"));
        Assert.True(Filter(plugin, before)[90 * W + 40] < 200);
    }
}

[Collection("SDL window")]
public class SubtitleRemoverButtonTests
{
    // In an 800x600 window the progress bar is at y 560: the CC button spans x 730..785, y 518..547.
    private const string Click = "mousemove --window %1 758 533 sleep 0.3 mousedown 1 sleep 0.3 mouseup 1 sleep 0.3";

    private static string? Saved() =>
        AppSettingsManager.Load().PluginSettings.GetValueOrDefault("SubtitleRemoverPlugin.sbp")?.GetValueOrDefault("wlaczone");

    [Fact]
    public void ClickTogglesHidingAndSavesIt()
    {
        using var window = new SdlWindow();
        using var plugin = new SubtitleRemoverPlugin();
        window.Host.HasVideo = true;
        window.Drive(Click, (x, y) => plugin.Render(window.Host, x, y));
        Assert.True(plugin.HideSubtitles);
        Assert.Equal("tak", Saved());
        window.Drive(Click, (x, y) => plugin.Render(window.Host, x, y));
        Assert.False(plugin.HideSubtitles);
        Assert.Equal("nie", Saved());
    }

    [Fact]
    public void ClickDoesNothingWhileAModalIsOpenOrNoVideoPlays()
    {
        using var window = new SdlWindow();
        using var plugin = new SubtitleRemoverPlugin();
        window.Host.SettingsVisible = true;
        window.Host.HasVideo = true;
        window.Drive(Click, (x, y) => plugin.Render(window.Host, x, y));
        window.Host.SettingsVisible = false;
        window.Host.HasVideo = false;
        window.Drive(Click, (x, y) => plugin.Render(window.Host, x, y));
        Assert.False(plugin.HideSubtitles);
    }
}
