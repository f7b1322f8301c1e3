/*
 * Tests the theme reload button in a real SDL window: xdotool moves and clicks the mouse while the
 * plugin renders each frame, and reloads are counted from the lines the host's ClearIconCache
 * writes to standard error.
 */
using draleZa.Plugins.ThemeReload;
using SDL2;
using Xunit;

namespace draleZa.Tests;

[Collection("SDL window")]
public class ThemeReloadTests
{
    // In an 800 px wide window the button spans x 638..787, y 40..71.
    private static int Reloads(string commands)
    {
        using var window = new SdlWindow();
        using var plugin = new ThemeReloadPlugin();
        var log = new StringWriter();
        var stderr = Console.Error;
        Console.SetError(log);
        try
        {
            window.Drive(commands, (x, y) => plugin.Render(window.Host, x, y));
        }
        finally
        {
            Console.SetError(stderr);
        }
        SDL.SDL_GetWindowSize(window.Window, out int w, out int h);
        Assert.Equal((800, 600), (w, h));
        // Splitting on the marker yields one more piece than there are occurrences, so one reload
        // gives two pieces.
        return log.ToString().Split("ClearIconCache").Length - 1;
    }

    [Fact]
    public void PressAndReleaseOverTheButtonReloadsOnceAndKeepsTheSize()
    {
        Assert.Equal(1, Reloads("mousemove --window %1 700 55 sleep 0.3 mousedown 1 sleep 0.3 mouseup 1 sleep 0.3"));
    }

    [Fact]
    public void HoverOrReleaseOffTheButtonDoesNotReload()
    {
        // The press lands on the button, but the release at y 200 is below it, so nothing reloads.
        Assert.Equal(0, Reloads("mousemove --window %1 700 55 sleep 0.5 mousedown 1 sleep 0.3 mousemove --window %1 700 200 sleep 0.3 mouseup 1 sleep 0.3"));
    }
}
