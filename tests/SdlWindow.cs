using System.Diagnostics;
using System.Runtime.CompilerServices;
using draleZa;
using SDL2;
using Xunit;

namespace draleZa.Tests;

/// <summary>SDL keeps one video subsystem and one mouse per process: window tests run one at a time.</summary>
[CollectionDefinition("SDL window", DisableParallelization = true)]
public sealed class SdlWindowCollection;

internal static class TestHome
{
    /// <summary>The plugins keep settings and fingerprints under HOME: the whole run gets its own.</summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory("draleZa-home-").FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
    }
}

/// <summary>A real SDL window under Xvfb, driven by xdotool while a frame callback runs.</summary>
internal sealed class SdlWindow : IDisposable
{
    public readonly nint Window;
    public readonly nint Renderer;
    public readonly SDLRenderer Host;
    private readonly string _title = "draleZa-test-" + Guid.NewGuid().ToString("N");

    public SdlWindow(int width = 800, int height = 600)
    {
        SDL.SDL_Init(SDL.SDL_INIT_VIDEO);
        Window = SDL.SDL_CreateWindow(_title, 0, 0, width, height, SDL.SDL_WindowFlags.SDL_WINDOW_SHOWN);
        Renderer = SDL.SDL_CreateRenderer(Window, -1, SDL.SDL_RendererFlags.SDL_RENDERER_SOFTWARE);
        Host = new SDLRenderer(Window, Renderer);
    }

    /// <summary>
    /// Runs xdotool with the given commands after it found this window (%1), calling the frame
    /// callback with the mouse position every 20 ms until xdotool has finished.
    /// </summary>
    public void Drive(string commands, Action<int, int> frame)
    {
        using var xdotool = Process.Start("xdotool", $"search --sync --name {_title} {commands} sleep 0.2")!;
        var deadline = Stopwatch.StartNew();
        while (!xdotool.HasExited && deadline.Elapsed < TimeSpan.FromSeconds(20))
        {
            SDL.SDL_PumpEvents();
            SDL.SDL_GetMouseState(out int x, out int y);
            SDL.SDL_RenderClear(Renderer);
            frame(x, y);
            SDL.SDL_RenderPresent(Renderer);
            Thread.Sleep(20);
        }
        Assert.Equal(0, xdotool.ExitCode);
    }

    public void Dispose()
    {
        SDL.SDL_DestroyRenderer(Renderer);
        SDL.SDL_DestroyWindow(Window);
    }
}
