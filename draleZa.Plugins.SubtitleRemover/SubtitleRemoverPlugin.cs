/*
 * Removes subtitles in two independent ways. An on-screen toggle button, drawn with SDL2 and
 * SDL2_ttf over the video, flips a flag that is exposed as HideSubtitles and Enabled and saved to
 * the app settings. FilterFrame, gated only by a separate flag, rewrites a bottom band of each
 * decoded frame in place across its Y, U and V planes, with chroma at half width and height.
 * ErasePlaneBand fills the band by interpolating between the rows that border it, blurs each row
 * horizontally, then blurs vertically while writing back into the plane, using scratch arrays that
 * only grow and are shared by all three plane calls. Render must run every frame, because it
 * tracks the mouse button across frames to detect clicks and lazily loads the font that Dispose
 * releases.
 */
using System;
using System.Runtime.InteropServices;
using SDL2;

namespace draleZa.Plugins.SubtitleRemover;

/// <summary>
/// Usuwanie napisów. Dwie niezależne ścieżki:
/// (1) przycisk nakładki — <see cref="HideSubtitles"/> każe
///     odtwarzaczowi ukrywać napisy wyświetlane z pliku (jak przycisk CC);
/// (2) filtr ramki — <see cref="FilterFrame"/> wymazuje ze
///     zdekodowanego obrazu wybrany w ustawieniach pas na dole,
///     wypełniając go rozmytym tłem z wierszy nad i pod pasem.
///     Pas wymazywany jest nad dolnym marginesem.
/// </summary>
public sealed class SubtitleRemoverPlugin : IUIEffectPlugin, IVideoFilterPlugin, ISubtitlePlugin, IConfigurablePlugin, IDisposable
{
    /// <summary>
    /// Drives both HideSubtitles and Enabled. The button changes it through SetEnabled, which saves
    /// it; SetOption "wlaczone" and the Enabled setter change it without saving.
    /// </summary>
    private bool _enabled;
    /// <summary>
    /// Gates FilterFrame alone, so a frame is erased even while _enabled is false, and the reverse
    /// also holds.
    /// </summary>
    private bool _eraseEmbedded = true;
    /// <summary>
    /// Band height and lift in percent of frame height; SetOption keeps them within 3..40 and
    /// 0..40.
    /// </summary>
    private int _heightPct = 12;
    private int _marginPct = 2;

    public string Name => "Subtitle Remover";
    public string Description => "Usuwa napisy z obrazu — wyświetlane (z pliku) i wtopione w wideo";

    // --- ISubtitlePlugin ---

    public bool HideSubtitles => _enabled;

    // --- IUIEffectPlugin ---

    public bool Enabled
    {
        get => _enabled;
        // Unlike a button click, setting this does not write to the settings file.
        set => _enabled = value;
    }

    // --- IVideoFilterPlugin ---

    /// <summary>
    /// Wymazuje pas obrazu: dolne <see cref="_heightPct"/> procent wysokości,
    /// uniesione o <see cref="_marginPct"/>. Pas wypełniany jest liniowym
    /// przejściem między wierszem nad pasem a wierszem pod nim, po czym
    /// rozmywany poziomo i pionowo ruchomą średnią.
    /// Plany Y i U/V przetwarza się osobno, chroma w połowie rozdzielczości.
    /// </summary>
    public unsafe void FilterFrame(nint yPlane, nint uPlane, nint vPlane, int width, int height, int yStride, int uvStride)
    {
        if (!_eraseEmbedded || width <= 0 || height <= 8)
        {
            return;
        }

        // The band is at least 8 rows and at most half the frame. The margin is capped so at least
        // one row stays above the band, which ErasePlaneBand needs as its top source row. Example:
        // height 1080 with 12% and 2% gives band 129, margin 21 and bandTop 1080 - 21 - 129 = 930.
        var band = Math.Clamp(height * _heightPct / 100, 8, height / 2);
        var margin = Math.Clamp(height * _marginPct / 100, 0, height - band - 1);
        var bandTop = height - margin - band;
        if (bandTop <= 0)
        {
            return;
        }

        ErasePlaneBand((byte*)yPlane, width, height, yStride, bandTop, band);
        // Chroma uses the halved coordinates, rounded down by integer division: in the example
        // that is bandTop 465 and band 64 in a 540-row plane.
        ErasePlaneBand((byte*)uPlane, width / 2, height / 2, uvStride, bandTop / 2, band / 2);
        ErasePlaneBand((byte*)vPlane, width / 2, height / 2, uvStride, bandTop / 2, band / 2);
    }

    private unsafe void ErasePlaneBand(byte* plane, int w, int h, int stride, int bandTop, int bandH)
    {
        // Needs a row above the band (bandTop at least 1) and the whole band inside the plane. A
        // band of one row or less is left untouched.
        if (bandH <= 1 || w <= 0 || bandTop < 1 || bandTop + bandH > h)
        {
            return;
        }

        // Sizes scratch space for this plane. Luma is processed first and is the largest, so the
        // chroma calls reuse the same arrays.
        EnsureBuffers(w * bandH, w);

        // When the band ends at the plane's last row, as with margin 0, there is no row below, and
        // every band row copies the row above instead.
        var hasBelow = bandTop + bandH < h;
        var rowAboveBase = plane + (bandTop - 1) * stride;
        var rowBelowBase = plane + (bandTop + bandH) * stride;

        // Pins the managed scratch arrays. The band is built in _bandBuf rather than in the frame,
        // so the vertical pass reads only horizontally blurred rows while it writes results into
        // the plane.
        fixed (byte* band = _bandBuf, tmp = _rowBuf)
        {
            // The horizontal radius scales with width: 1920 gives 12, a 25-pixel window, and
            // widths below 1120 give 6.
            var hRadius = Math.Max(6, w / 160);

            // 1) wypełnienie pasa tłem z wierszy zewnętrznych + rozmycie kierunku X
            for (var r = 0; r < bandH; r++)
            {
                var rowData = band + r * w;

                if (hasBelow)
                {
                    // t is the fixed-point weight of the lower row out of 256. It grows with r and
                    // never reaches 0 or 256: with bandH 10, row 0 gets t 23 and row 9 gets t 232.
                    var t = (r + 1) * 256 / (bandH + 1);
                    for (var x = 0; x < w; x++)
                    {
                        // The difference may be negative, but with t below 256 the result stays
                        // between the two source bytes, so the cast does not wrap.
                        rowData[x] = (byte)(rowAboveBase[x] + ((rowBelowBase[x] - rowAboveBase[x]) * t / 256));
                    }
                }
                else
                {
                    Buffer.MemoryCopy(rowAboveBase, rowData, w, w);
                }

                // Blurs the row in place, using tmp as a copy of the unblurred values.
                HorizontalBlurRow(rowData, tmp, w, hRadius);
            }

            // 2) rozmycie pionowe ruchomą średnią z powielonymi wierszami brzegowymi
            var radius = Math.Min(4, bandH - 1);
            // The radius is capped by bandH - 1 so that clamped indices stay in the band. With
            // bandH 3 the radius is 2 and the window is 5 rows.
            var win = radius * 2 + 1;
            for (var x = 0; x < w; x++)
            {
                // The initial column sums for output row 0 cover rows -radius..radius, with the
                // rows above the band counted as repeats of row 0.
                var sum = 0;
                for (var i = -radius; i <= radius; i++)
                {
                    sum += band[Math.Clamp(i, 0, bandH - 1) * w + x];
                }

                _colSum[x] = sum;
            }

            for (var r = 0; r < bandH; r++)
            {
                // Results go straight into the frame, which is why the band was assembled in a
                // separate buffer first.
                var rowData = plane + (bandTop + r) * stride;
                for (var x = 0; x < w; x++)
                {
                    // Integer division truncates, so every average rounds down.
                    rowData[x] = (byte)(_colSum[x] / win);
                }

                // Slides the window down one row for the next output row. It adds row r+radius+1
                // and drops row r-radius, both clamped to the band, which matches the edge
                // repetition in the initial sums.
                var addIdx = Math.Min(r + radius + 1, bandH - 1);
                var subIdx = Math.Max(r - radius, 0);
                var add = band + addIdx * w;
                var sub = band + subIdx * w;
                for (var x = 0; x < w; x++)
                {
                    _colSum[x] += add[x] - sub[x];
                }
            }
        }
    }

    /// <summary>
    /// Rozmycie jednego wiersza brzegami powielonymi — ruchoma suma z
    /// powtórzonymi wartościami spoza szerokości.
    /// </summary>
    private static unsafe void HorizontalBlurRow(byte* rowData, byte* tmp, int w, int radius)
    {
        // Works from a copy because rowData is overwritten while later windows still need the
        // original pixels.
        Buffer.MemoryCopy(rowData, tmp, w, w);
        var win = radius * 2 + 1;
        var sum = 0;
        // Pixels beyond either edge count as copies of the first or last pixel.
        for (var i = -radius; i <= radius; i++)
        {
            sum += tmp[Math.Clamp(i, 0, w - 1)];
        }

        rowData[0] = (byte)(sum / win);
        for (var x = 1; x < w; x++)
        {
            // Moves the window from x-1 to x by adding the pixel that enters on the right and
            // removing the one that leaves on the left, each index clamped to the row.
            sum += tmp[Math.Min(x + radius, w - 1)] - tmp[Math.Max(x - radius - 1, 0)];
            rowData[x] = (byte)(sum / win);
        }
    }

    /// <summary>
    /// The arrays only grow, so a larger frame reallocates them once and smaller planes or frames
    /// reuse them. _colSum holds one int per column.
    /// </summary>
    private void EnsureBuffers(int bandBytes, int rowBytes)
    {
        if (_bandBuf == null || _bandBuf.Length < bandBytes)
        {
            _bandBuf = new byte[bandBytes];
        }

        if (_rowBuf == null || _rowBuf.Length < rowBytes)
        {
            _rowBuf = new byte[rowBytes];
        }

        if (_colSum == null || _colSum.Length < rowBytes)
        {
            _colSum = new int[rowBytes];
        }
    }

    // --- render: przełącznik napisów ---

    public void Render(SDLRenderer renderer, int mouseX, int mouseY)
    {
        if (renderer == null || renderer.RendererHandle == IntPtr.Zero)
        {
            return;
        }

        // Resets hover and press state while the button is hidden. It is then drawn unhighlighted
        // when it reappears, and a held mouse button is treated as a fresh press on the next
        // visible frame.
        if (!renderer.HasVideo || !renderer.ControlsVisible || AnyModalOpen(renderer))
        {
            _hovered = false;
            _pressed = false;
            _prevMouseDown = false;
            return;
        }

        EnsureFont();

        var r = renderer.RendererHandle;
        var windowW = renderer.GetWindowWidth();
        // The button sits left of the playlist panel when that panel is shown, and above the
        // progress bar. Example: a 1280-wide window with no panel gives bx = 1280 - 56 - 14 =
        // 1210.
        var rightEdge = renderer.PlaylistPanelVisible ? renderer.PlaylistPanelWidth : 0;
        var bx = windowW - rightEdge - ButtonW - ButtonMarginRight;
        var by = renderer.GetProgressBarY() - ButtonH - ButtonMarginBottom;

        _hovered = mouseX >= bx && mouseX < bx + ButtonW && mouseY >= by && mouseY < by + ButtonH;

        var mouseState = SDL.SDL_GetMouseState(out _, out _);
        var mouseDown = (mouseState & SDL.SDL_BUTTON(SDL.SDL_BUTTON_LEFT)) != 0;
        // A click toggles only on release over the button of a press that started over it,
        // detected from the previous frame's button state. The hover test uses the passed
        // coordinates, but the button state is polled directly from SDL.
        if (mouseDown && !_prevMouseDown) _pressStartedOver = _hovered;
        if (_hovered && _prevMouseDown && !mouseDown && _pressStartedOver)
        {
            // SetEnabled also saves the new state.
            SetEnabled(!_enabled);
        }

        // _pressed stays true only while the pointer is still over the button.
        _pressed = _hovered && mouseDown;
        _prevMouseDown = mouseDown;

        if (_hovered)
        {
            // The tooltip names the action a click would perform from the current state.
            renderer.SetTooltip(_enabled ? "Pokaż napisy" : "Usuń napisy", mouseX, mouseY);
        }

        DrawButton(r, bx, by);
    }

    private void DrawButton(IntPtr r, int bx, int by)
    {
        SDL.SDL_SetRenderDrawBlendMode(r, SDL.SDL_BlendMode.SDL_BLENDMODE_BLEND);

        byte cr, cg, cb, ca;
        // The enabled colour is checked first, so while enabled the fill shows no hover or press
        // change.
        if (_enabled)
        {
            cr = 255; cg = 140; cb = 40; ca = 210;
        }
        else if (_pressed)
        {
            cr = 80; cg = 140; cb = 220; ca = 220;
        }
        else if (_hovered)
        {
            cr = 70; cg = 75; cb = 90; ca = 210;
        }
        else
        {
            cr = 50; cg = 55; cb = 65; ca = 160;
        }

        var rect = new SDL.SDL_Rect { x = bx, y = by, w = ButtonW, h = ButtonH };
        SDL.SDL_SetRenderDrawColor(r, cr, cg, cb, ca);
        SDL.SDL_RenderFillRect(r, ref rect);
        // The border is opaque when hovered or enabled, and otherwise drawn at alpha 120.
        SDL.SDL_SetRenderDrawColor(r, 220, 220, 220, (byte)(_hovered || _enabled ? 255 : 120));
        SDL.SDL_RenderDrawRect(r, ref rect);

        // Leaves the renderer in no-blend mode after the button is drawn.
        SDL.SDL_SetRenderDrawBlendMode(r, SDL.SDL_BlendMode.SDL_BLENDMODE_NONE);

        RenderButtonText(r, bx, by);
    }

    /// <summary>
    /// Napis „CC" narysowany czcionką 15 px, wyśrodkowany na przycisku.
    /// Przy włączonym usuwaniu napisów przez tekst przechodzi
    /// pozioma kreska.
    /// </summary>
    private void RenderButtonText(IntPtr r, int bx, int by)
    {
        // Without a loaded font, the button still gets its fill and border but no label.
        if (_font == IntPtr.Zero)
        {
            return;
        }

        var color = new SDL.SDL_Color { r = 255, g = 255, b = 255, a = 245 };
        var surface = TTF_RenderUTF8_Blended(_font, ButtonLabel, color);
        if (surface == IntPtr.Zero)
        {
            return;
        }

        // The label is rendered to a surface and then a texture on every frame. The surface is
        // freed once the texture exists, and the texture is destroyed after it is copied.
        var tex = SDL.SDL_CreateTextureFromSurface(r, surface);
        SDL.SDL_FreeSurface(surface);
        if (tex == IntPtr.Zero)
        {
            return;
        }

        SDL.SDL_QueryTexture(tex, out _, out _, out var tw, out var th);
        // Centers using the texture size: a label 20 px wide on the 56 px button starts 18 px in.
        var tx = bx + (ButtonW - tw) / 2;
        var ty = by + (ButtonH - th) / 2;
        var dst = new SDL.SDL_Rect { x = tx, y = ty, w = tw, h = th };
        SDL.SDL_RenderCopy(r, tex, IntPtr.Zero, ref dst);
        SDL.SDL_DestroyTexture(tex);

        if (_enabled)
        {
            // by + ButtonH / 2 is the button's vertical middle. The strike line is two pixels
            // thick.
            var lineY = by + ButtonH / 2;
            SDL.SDL_SetRenderDrawColor(r, 30, 30, 30, 255);
            // The strike line extends 3 pixels past the text on each side.
            SDL.SDL_RenderDrawLine(r, tx - 3, lineY, tx + tw + 3, lineY);
            SDL.SDL_RenderDrawLine(r, tx - 3, lineY + 1, tx + tw + 3, lineY + 1);
        }
    }

    /// <summary>
    /// If any of these overlays or menus is showing, the button is hidden and clicks are not
    /// handled for that frame.
    /// </summary>
    private static bool AnyModalOpen(SDLRenderer r)
    {
        return r.SettingsVisible
               || r.PluginManagerVisible
               || r.AboutVisible
               || r.LoginVisible
               || r.PilotQrVisible
               || r.HomepageVisible
               || r.RecommendationsVisible
               || r.EndOfShowVisible
               || r.InfoBlockVisible
               || r.EpisodeInfoVisible
               || r.MediaDetailsVisible
               || r.TutorialActive
               || r.IsContextMenuVisible;
    }

    private void SetEnabled(bool value)
    {
        _enabled = value;
        try
        {
            // Loads, edits and saves the whole settings object. The state is stored under
            // SettingsFileKey as "wlaczone" with "tak" or "nie", the same key and values SetOption
            // accepts; a missing or null entry gets a new dictionary.
            var settings = AppSettingsManager.Load();
            if (!settings.PluginSettings.TryGetValue(SettingsFileKey, out var cfg) || cfg == null)
            {
                settings.PluginSettings[SettingsFileKey] = cfg = new System.Collections.Generic.Dictionary<string, string>();
            }

            cfg["wlaczone"] = value ? "tak" : "nie";
            AppSettingsManager.Save(settings);
        }
        catch (Exception ex)
        {
            // A failed save is only logged. _enabled was already changed, so the toggle still
            // applies for this session.
            Console.Error.WriteLine($"[SubRemover] Zapis ustawienia nie powiódł się: {ex.Message}");
        }

        Console.Error.WriteLine($"[SubRemover] Usuwanie napisów: {(value ? "włączone" : "wyłączone")}");
    }

    // --- IConfigurablePlugin ---

    public System.Collections.Generic.IReadOnlyList<PluginOptionSpec> GetOptions() => new[]
    {
        new PluginOptionSpec
        {
            // A new array is built on every call. Keys and choices here match the strings
            // GetOption returns and SetOption accepts.
            Key = "wlaczone",
            Label = "Usuwanie napisów",
            Description = "Ukrywa napisy wyświetlane przez odtwarzacz (jak przycisk CC)",
            Choices = new[] { "nie", "tak" },
            Default = "nie"
        },
        new PluginOptionSpec
        {
            Key = "wbudowane",
            Label = "Wymazuj napisy z obrazu",
            Description = "Wymazuje z klatki pas obrazu — dla napisów naniesionych na strumień",
            Choices = new[] { "nie", "tak" },
            Default = "tak"
        },
        new PluginOptionSpec
        {
            Key = "wysokosc",
            Label = "Wysokość pasa (%)",
            Description = "Procent wysokości klatki wymazywany (napisy naniesione na obraz)",
            Choices = new[] { "5", "8", "10", "12", "15", "18", "22", "25" },
            Default = "12"
        },
        new PluginOptionSpec
        {
            Key = "margines",
            Label = "Margines od dołu (%)",
            Description = "O ile procent wysokości klatki uniesiony jest dół wymazywanego pasa; >0 pozwala wypełniać tym, co pod napisami",
            Choices = new[] { "0", "2", "4", "6", "8", "10", "12", "15" },
            Default = "2"
        }
    };

    /// <summary>
    /// Unknown keys yield null. Values come back in the same string form that SetOption parses.
    /// </summary>
    public string? GetOption(string key) => key switch
    {
        "wlaczone" => _enabled ? "tak" : "nie",
        "wbudowane" => _eraseEmbedded ? "tak" : "nie",
        "wysokosc" => _heightPct.ToString(),
        "margines" => _marginPct.ToString(),
        _ => null
    };

    /// <summary>
    /// Returns false and changes nothing for an unknown key, a value other than "tak" or "nie", a
    /// non-number, or a percentage outside its range. None of these setters save to the settings
    /// file.
    /// </summary>
    public bool SetOption(string key, string value)
    {
        switch (key)
        {
            case "wlaczone" when value is "tak" or "nie":
                _enabled = value == "tak";
                return true;
            case "wbudowane" when value is "tak" or "nie":
                _eraseEmbedded = value == "tak";
                return true;
            // The accepted range 3..40 is wider than the listed choices, 5..25.
            case "wysokosc" when int.TryParse(value, out var h) && h is >= 3 and <= 40:
                _heightPct = h;
                return true;
            case "margines" when int.TryParse(value, out var m) && m is >= 0 and <= 40:
                _marginPct = m;
                return true;
            default:
                return false;
        }
    }

    // --- czcionka TTF (wspólna dla całego przycisku) ---

    private void EnsureFont()
    {
        // A loaded font is reused. If every candidate failed, _font stays zero and the whole
        // search runs again on the next Render.
        if (_font != IntPtr.Zero)
        {
            return;
        }

        // TTF_Init runs at most once per instance.
        if (!_ttfInit)
        {
            TTF_Init();
            _ttfInit = true;
        }

        // Fonts bundled under the application directory are tried first, then common system
        // locations on Linux and Windows. The first file that exists and opens at size 15 is kept.
        string[] candidates =
        [
            System.IO.Path.Combine(AppPaths.BaseDir, "Fonts", "NotoSans-Bold.ttf"),
            System.IO.Path.Combine(AppPaths.BaseDir, "Fonts", "DejaVuSans.ttf"),
            "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf",
            "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
            "/usr/share/fonts/truetype/liberation/LiberationSans-Bold.ttf",
            "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf",
            "/usr/share/fonts/TTF/DejaVuSans.ttf",
            "/usr/share/fonts/dejavu/DejaVuSans.ttf",
            @"C:\Windows\Fonts\arialbd.ttf",
            @"C:\Windows\Fonts\arial.ttf",
            @"C:\Windows\Fonts\segoeui.ttf"
        ];

        foreach (var candidate in candidates)
        {
            if (System.IO.File.Exists(candidate))
            {
                _font = TTF_OpenFont(candidate, 15);
                if (_font != IntPtr.Zero)
                {
                    break;
                }
            }
        }
    }

    public void Dispose()
    {
        // A second call does nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Only the font is released here; the scratch arrays are managed memory.
        if (_font != IntPtr.Zero)
        {
            TTF_CloseFont(_font);
            _font = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Native SDL2_ttf entry points, bound by the library name in TtfLib with the C calling
    /// convention.
    /// </summary>
    [DllImport(TtfLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern int TTF_Init();

    [DllImport(TtfLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr TTF_OpenFont(string file, int ptsize);

    [DllImport(TtfLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void TTF_CloseFont(IntPtr font);

    [DllImport(TtfLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr TTF_RenderUTF8_Blended(IntPtr font, string text, SDL.SDL_Color color);

    private const string TtfLib = "SDL2_ttf";
    private const string SettingsFileKey = "SubtitleRemoverPlugin.sbp";
    private const string ButtonLabel = "CC";
    /// <summary>
    /// Button size, and its pixel offsets from the right edge or playlist panel and from the
    /// progress bar.
    /// </summary>
    private const int ButtonW = 56;
    private const int ButtonH = 30;
    private const int ButtonMarginRight = 14;
    private const int ButtonMarginBottom = 12;

    private IntPtr _font;
    private bool _ttfInit;
    private bool _disposed;
    private bool _prevMouseDown;
    private bool _pressStartedOver;
    private bool _hovered;
    private bool _pressed;

    // bufory pracy dla planów Y/U/V — alokowane przy pierwszej potrzebie
    private byte[]? _bandBuf;
    private byte[]? _rowBuf;
    private int[]? _colSum;
}
