using System.Runtime.InteropServices;
using SDL2;
using draleZa;

namespace draleZa.Plugins.ThemeReload;

/// <summary>
/// Plugin "Theme Reload" – wyświetla przycisk "↻ Reload Theme" w prawym górnym rogu
/// okna. Kliknięcie przycisku czyści pamięć podręczną ikon i powoduje ponowne
/// zbudowanie layoutu UI (okno zmienia rozmiar o 1 px i wraca do poprzedniego
/// rozmiaru), co wymusza przeliczenie wszystkich elementów.
///
/// Plugin nie używa window.size / KeyValue ani nie dotyka Config – wszystko jest
/// realizowane po stronie UI.
/// </summary>
public sealed class ThemeReloadPlugin : IUIEffectPlugin, IDisposable
{
    public string Name => "Theme Reload";
    public string Description => "Wyświetla przycisk odświeżający layout / przeładowujący motyw aplikacji";

    // ── P/Invoke SDL2_ttf ─────────────────────────────────────────────────────
    private const string TtfLib = "SDL2_ttf";

    [DllImport(TtfLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint TTF_OpenFont(string file, int ptsize);

    [DllImport(TtfLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void TTF_CloseFont(nint font);

    [DllImport(TtfLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint TTF_RenderUTF8_Blended(nint font, string text, SDL.SDL_Color color);

    [DllImport(TtfLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int TTF_SizeUTF8(nint font, string text, out int w, out int h);

    /// <summary>Inicjalizuje SDL2_ttf.</summary>
    [DllImport(TtfLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int TTF_Init();

    // ── Geometria przycisku ──────────────────────────────────────────────────
    private const int ButtonW = 150;
    private const int ButtonH = 32;
    private const int ButtonMarginRight = 12;
    private const int ButtonMarginTop = 40;

    /// <summary>Etykieta wyświetlana na przycisku.</summary>
    private const string ButtonLabel = "↻ Reload Theme";

    // ── Stan wewnętrzny ───────────────────────────────────────────────────────
    private nint _font;
    private bool _ttfInit;
    private bool _disposed;

    /// <summary>Poprzedni stan przycisku myszy – służy wykrywaniu "zwolnienia".</summary>
    private bool _prevMouseDown;
    /// <summary>Whether the current press of the mouse button started over the button.</summary>
    private bool _pressStartedOver;
    /// <summary>Czy kursor najedzony na przycisk.</summary>
    private bool _hovered;
    /// <summary>Czy przycisk jest teraz wciśnięty.</summary>
    private bool _pressed;
    /// <summary>
    /// Timestamp (Environment.TickCount64) do którego trwa "miganie" po kliknięciu.
    /// </summary>
    private long _flashUntilTicks;

    // ── IUIEffectPlugin ───────────────────────────────────────────────────────

    public void Render(SDLRenderer renderer, int mouseX, int mouseY)
    {
        if (renderer == null || renderer.RendererHandle == nint.Zero) return;
        EnsureFont();
        nint r = renderer.RendererHandle;

        // Pozycja przycisku (prawy górny róg)
        int winW = renderer.GetWindowWidth();
        // Recomputed each frame from the current window width, so the button follows resizes,
        // including the 1 px resize done by ReloadLayout.
        int bx = winW - ButtonW - ButtonMarginRight;
        int by = ButtonMarginTop;

        // Bounds are half-open: a cursor at x = bx + ButtonW is already outside.
        _hovered = mouseX >= bx && mouseX < bx + ButtonW && mouseY >= by && mouseY < by + ButtonH;

        // Stan przycisku myszy
        bool mouseDown = (SDL.SDL_GetMouseState(out _, out _) & SDL.SDL_BUTTON(SDL.SDL_BUTTON_LEFT)) != 0;

        // A press that starts elsewhere and is released over the button is not a click.
        if (mouseDown && !_prevMouseDown) _pressStartedOver = _hovered;

        // Kliknięcie = "flanka opadająca": poprzednio wciśnięty, teraz puszczony = click.
        if (_hovered && _prevMouseDown && !mouseDown && _pressStartedOver)
        {
            ReloadLayout(renderer);
            // The 600 here must match the 600 used to recover the flash start in DrawButton, or
            // the wave phase shifts.
            _flashUntilTicks = Environment.TickCount64 + 600; // 600 ms miganie po kliknięciu
        }

        // Pressed only while the cursor stays over the button; holding the mouse and sliding off
        // drops the pressed look without triggering a click.
        _pressed = _hovered && mouseDown;
        // Must be stored after the release check above, otherwise the release edge would compare
        // against the current state and never fire.
        _prevMouseDown = mouseDown;

        DrawButton(r, bx, by);
    }

    // ── Rysowanie ─────────────────────────────────────────────────────────────

    private void DrawButton(nint r, int bx, int by)
    {
        bool flash = Environment.TickCount64 < _flashUntilTicks;

        SDL.SDL_SetRenderDrawBlendMode(r, SDL.SDL_BlendMode.SDL_BLENDMODE_BLEND);

        // Kolory w zależności od stanu
        byte bgR, bgG, bgB, bgA;
        if (flash)
        {
            // Szybkie miganie po kliknięciu – fala zielono-limonkowa.
            double t = (Math.Sin((Environment.TickCount64 - (_flashUntilTicks - 600)) / 600.0 * Math.PI * 6) + 1) / 2;
            bgR = (byte)(40 + t * 60);
            bgG = (byte)(180 + t * 75);
            bgB = (byte)(80 + t * 40);
            // With t at most 1 every channel stays within 255 (180+75, 180+60), so the byte casts
            // do not wrap.
            bgA = (byte)(180 + t * 60);
        }
        else if (_pressed)
        {
            bgR = 255; bgG = 140; bgB = 40; bgA = 220;
        }
        else if (_hovered)
        {
            bgR = 80; bgG = 140; bgB = 220; bgA = 200;
        }
        else
        {
            bgR = 50; bgG = 55; bgB = 65; bgA = 180;
        }

        SDL.SDL_SetRenderDrawColor(r, bgR, bgG, bgB, bgA);
        var bgRect = new SDL.SDL_Rect { x = bx, y = by, w = ButtonW, h = ButtonH };
        SDL.SDL_RenderFillRect(r, ref bgRect);

        // Ramka – ciemniejsza gdy nie hovered
        byte border = (byte)(_hovered || flash ? 255 : 120);
        SDL.SDL_SetRenderDrawColor(r, 220, 220, 220, border);
        SDL.SDL_RenderDrawRect(r, ref bgRect);

        // Blend mode is reset to NONE after drawing so other code drawing later sees no blending.
        SDL.SDL_SetRenderDrawBlendMode(r, SDL.SDL_BlendMode.SDL_BLENDMODE_NONE);

        RenderButtonText(r, ButtonLabel, bx, by);
    }

    private void RenderButtonText(nint r, string text, int bx, int by)
    {
        // Without a font the button is drawn with no label.
        if (_font == nint.Zero) return;

        var color = new SDL.SDL_Color { r = 255, g = 255, b = 255, a = 240 };
        nint surf = TTF_RenderUTF8_Blended(_font, text, color);
        if (surf == nint.Zero) return;
        // The surface is freed right after texture creation; the texture owns its own copy of the
        // pixels.
        nint tex = SDL.SDL_CreateTextureFromSurface(r, surf);
        SDL.SDL_FreeSurface(surf);
        if (tex == nint.Zero) return;

        SDL.SDL_QueryTexture(tex, out _, out _, out int tw, out int th);

        // Wyśrodkuj tekst
        int tx = bx + (ButtonW - tw) / 2;
        int ty = by + (ButtonH - th) / 2;

        var dst = new SDL.SDL_Rect { x = tx, y = ty, w = tw, h = th };
        SDL.SDL_RenderCopy(r, tex, nint.Zero, ref dst);
        // A texture is created and destroyed every frame, so nothing is cached between frames.
        SDL.SDL_DestroyTexture(tex);
    }

    // ── Logika reload ─────────────────────────────────────────────────────────

    /// <summary>
    /// Wymusza ponowne zbudowanie layoutu: czyści pamięć podręczną ikon,
    /// zmienia rozmiar okna programowo o 1 px, a następnie od razu wraca
    /// do wcześniejszego rozmiaru.
    /// </summary>
    private static void ReloadLayout(SDLRenderer renderer)
    {
        nint win = renderer.WindowHandle;
        if (win == nint.Zero) return;

        SDL.SDL_GetWindowSize(win, out int w, out int h);
        // A zero or negative size means no resize is attempted.
        if (w <= 0 || h <= 0) return;

        // Krok 1: zaloguj odświeżanie
        Console.Error.WriteLine("[ThemeReload] Odświeżanie layoutu i ikon aplikacji...");

        // Krok 2: wyczyść cache'owane tekstury ikon – pliki mogły zostać podmienione
        // na nowy motyw i bez wyczyszczenia nadal pokazywałyby stare obrazki.
        renderer.ClearIconCache();

        // Krok 3: zmień rozmiar okna o 1 px i wróć – wymusza przebieg pełnego layoutu.
        SDL.SDL_SetWindowSize(win, w + 1, h);
        // The second call restores the exact size read above, so the window ends where it started.
        SDL.SDL_SetWindowSize(win, w, h);
    }

    // ── Czcionka ──────────────────────────────────────────────────────────────

    private void EnsureFont()
    {
        if (_font != nint.Zero) return;
        if (!_ttfInit)
        {
            // The TTF_Init result is not checked; the flag is set either way, so init is attempted
            // only once.
            TTF_Init();
            _ttfInit = true;
        }

        // Próbujemy kolejno lokalny Fonts/ + czcionki systemowe.
        var candidates = new[]
        {
            Path.Combine(AppPaths.BaseDir, "Fonts", "NotoSans-Bold.ttf"),
            "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf",
            "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
            "/usr/share/fonts/truetype/liberation/LiberationSans-Bold.ttf",
            "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf",
            "/usr/share/fonts/TTF/DejaVuSans.ttf",
            "/usr/share/fonts/dejavu/DejaVuSans.ttf",
            @"C:\Windows\Fonts\arialbd.ttf",
            @"C:\Windows\Fonts\arial.ttf",
            @"C:\Windows\Fonts\segoeui.ttf",
        };

        foreach (var f in candidates)
        {
            if (!File.Exists(f)) continue;
            // Size 15 pt is opened from the first existing file that loads; if none loads, _font
            // stays zero and EnsureFont retries on every Render.
            _font = TTF_OpenFont(f, 15);
            if (_font != nint.Zero) return;
        }
    }

    // ── Zarządzanie zasobami ─────────────────────────────────────────────────

    public void Dispose()
    {
        // Repeated Dispose calls are ignored; the font is closed once.
        if (_disposed) return;
        _disposed = true;
        if (_font != nint.Zero)
        {
            TTF_CloseFont(_font);
            _font = nint.Zero;
        }
    }
}
