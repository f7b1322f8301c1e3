// Stand-in of the host player's renderer wrapper: the player's SDL window and renderer and the
// state of its UI that plugins read. The stand-in player opens none of the panels or dialogs,
// so their flags stay false unless a caller sets one.
using SDL2;

namespace draleZa;

public sealed class SDLRenderer
{
    /// <summary>Distance from the bottom of the window to the player's progress bar.</summary>
    public const int ProgressBarMargin = 40;

    public SDLRenderer(nint window, nint renderer)
    {
        WindowHandle = window;
        RendererHandle = renderer;
    }

    public nint WindowHandle { get; }
    public nint RendererHandle { get; }

    public bool HasVideo { get; set; }
    public bool ControlsVisible { get; set; } = true;
    public bool PlaylistPanelVisible { get; set; }
    public int PlaylistPanelWidth { get; set; }

    public bool SettingsVisible { get; set; }
    public bool PluginManagerVisible { get; set; }
    public bool AboutVisible { get; set; }
    public bool LoginVisible { get; set; }
    public bool PilotQrVisible { get; set; }
    public bool HomepageVisible { get; set; }
    public bool RecommendationsVisible { get; set; }
    public bool EndOfShowVisible { get; set; }
    public bool InfoBlockVisible { get; set; }
    public bool EpisodeInfoVisible { get; set; }
    public bool MediaDetailsVisible { get; set; }
    public bool TutorialActive { get; set; }
    public bool IsContextMenuVisible { get; set; }

    /// <summary>The tooltip set during this frame, drawn and cleared by the player.</summary>
    public (string Text, int X, int Y)? Tooltip { get; set; }

    public int GetWindowWidth()
    {
        SDL.SDL_GetWindowSize(WindowHandle, out int w, out _);
        return w;
    }

    public int GetProgressBarY()
    {
        SDL.SDL_GetWindowSize(WindowHandle, out _, out int h);
        return h - ProgressBarMargin;
    }

    public void SetTooltip(string text, int x, int y) => Tooltip = (text, x, y);

    public void ClearIconCache() => Console.Error.WriteLine("[Player] ClearIconCache (the stand-in player has no icon textures)");
}
