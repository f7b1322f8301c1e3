// Stand-in of the host media player (the real one can't be had): it loads the draleZa.Plugins.*
// assemblies beside it, plays one file decoded by ffmpeg in an SDL window and calls the plugins
// the way the player does. There is no sound output.
//   Player FILE [--viz NAME] [--sub FILE.srt] [--series KEY --episode KEY] [--server DIR]
//   Player --options
//   Player --set CLASS KEY VALUE
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using draleZa;
using SDL2;

internal static class Program
{
    private const int Fps = 25;
    private const int SampleRate = 44100;
    private const int Channels = 2;
    private const int AudioChunkBytes = SampleRate / Fps * Channels * sizeof(short);

    private static readonly Type[] PluginInterfaces =
    [
        typeof(IUIEffectPlugin), typeof(IVideoFilterPlugin), typeof(ISubtitlePlugin),
        typeof(IConfigurablePlugin), typeof(IVisualizationPlugin), typeof(IIntroSkipPlugin),
    ];

    private static int Main(string[] args)
    {
        string? file = null, vizName = null, subFile = null, series = null, episode = null, server = null;
        bool listOptions = false;
        string[]? set = null;
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--viz": vizName = args[++i]; break;
                case "--sub": subFile = args[++i]; break;
                case "--series": series = args[++i]; break;
                case "--episode": episode = args[++i]; break;
                case "--server": server = args[++i]; break;
                case "--options": listOptions = true; break;
                case "--set": set = args[(i + 1)..(i + 4)]; i += 3; break;
                default: file = args[i]; break;
            }
        }

        var plugins = LoadPlugins();
        var settings = AppSettingsManager.Load();
        foreach (var p in plugins.OfType<IConfigurablePlugin>())
        {
            if (settings.PluginSettings.TryGetValue(p.GetType().Name + ".sbp", out var saved))
                foreach (var (key, value) in saved)
                    p.SetOption(key, value);
        }

        if (listOptions)
        {
            foreach (var p in plugins.OfType<IConfigurablePlugin>())
            {
                Console.WriteLine(p.GetType().Name);
                foreach (var o in p.GetOptions())
                    Console.WriteLine($"  {o.Key}: {o.Label} [{string.Join(", ", o.Choices)}] = {p.GetOption(o.Key)}");
            }
            return 0;
        }

        if (set != null)
            return SetOption(plugins, settings, set[0], set[1], set[2]);

        if (file == null)
        {
            Console.Error.WriteLine("Usage: Player FILE [--viz NAME] [--sub FILE.srt] [--series KEY --episode KEY] [--server DIR] | --options | --set CLASS KEY VALUE");
            return 2;
        }

        var visualizations = plugins.OfType<IVisualizationPlugin>().ToList();
        var viz = vizName == null ? visualizations.FirstOrDefault() : visualizations.FirstOrDefault(v => v.Name == vizName);
        if (vizName != null && viz == null)
        {
            Console.Error.WriteLine($"Unknown visualization '{vizName}'. Available: {string.Join(", ", visualizations.Select(v => v.Name))}");
            return 1;
        }

        try
        {
            Play(plugins, file, viz, subFile == null ? [] : ReadSrt(subFile), series, episode, server);
        }
        finally
        {
            foreach (var p in plugins.OfType<IDisposable>())
                p.Dispose();
            // A player keeps running after a track; this one exits, so background work the plugins
            // started (the intro plugin's fingerprint upload) gets up to 2 s to finish.
            for (int i = 0; i < 40 && (ThreadPool.PendingWorkItemCount > 0 || BusyPoolThreads() > 0); i++)
                Thread.Sleep(50);
        }
        return 0;
    }

    private static int BusyPoolThreads()
    {
        ThreadPool.GetMaxThreads(out int max, out _);
        ThreadPool.GetAvailableThreads(out int available, out _);
        return max - available;
    }

    private static List<object> LoadPlugins()
    {
        var plugins = new List<object>();
        foreach (string path in Directory.GetFiles(AppContext.BaseDirectory, "draleZa.Plugins.*.dll").Order())
        {
            foreach (var type in Assembly.LoadFrom(path).GetExportedTypes())
            {
                if (!type.IsClass || type.IsAbstract || !PluginInterfaces.Any(i => i.IsAssignableFrom(type))) continue;
                object plugin = Activator.CreateInstance(type)!;
                plugins.Add(plugin);
                string name = plugin switch
                {
                    IUIEffectPlugin u => u.Name,
                    IVisualizationPlugin v => v.Name,
                    IIntroSkipPlugin s => s.Name,
                    _ => type.Name,
                };
                Console.WriteLine($"[Player] Plugin: {name} ({type.Name})");
            }
        }
        return plugins;
    }

    private static int SetOption(List<object> plugins, AppSettings settings, string className, string key, string value)
    {
        var plugin = plugins.OfType<IConfigurablePlugin>().FirstOrDefault(p => p.GetType().Name == className);
        if (plugin == null)
        {
            Console.Error.WriteLine($"No configurable plugin '{className}'");
            return 1;
        }
        if (!plugin.SetOption(key, value))
        {
            Console.Error.WriteLine($"Refused: {className} {key} = '{value}' (nothing saved)");
            return 1;
        }
        string settingsKey = className + ".sbp";
        if (!settings.PluginSettings.TryGetValue(settingsKey, out var cfg))
            settings.PluginSettings[settingsKey] = cfg = new Dictionary<string, string>();
        cfg[key] = value;
        AppSettingsManager.Save(settings);
        Console.WriteLine($"Saved: {className} {key} = {value}");
        return 0;
    }

    private static unsafe void Play(List<object> plugins, string file, IVisualizationPlugin? viz,
        List<(double Start, double End, string Text)> cues, string? series, string? episode, string? server)
    {
        var (width, height, duration) = Probe(file);
        bool hasVideo = width > 0 && height > 0;
        Console.WriteLine($"[Player] {file}: {(hasVideo ? $"video {width}x{height}" : "audio only")}, {duration:F1} s");

        var intro = plugins.OfType<IIntroSkipPlugin>().FirstOrDefault();
        intro?.OnTrackOpened(duration);
        if (intro != null && server != null) intro.SetServerClient(new MediaServerClient(server));
        if (intro != null && series != null) intro.SetSeriesContext(series, episode ?? "");

        SDL.SDL_Init(SDL.SDL_INIT_VIDEO);
        SDL_ttf.TTF_Init();
        nint window = SDL.SDL_CreateWindow($"Player - {Path.GetFileName(file)}", SDL.SDL_WINDOWPOS_CENTERED, SDL.SDL_WINDOWPOS_CENTERED,
            1280, 720, SDL.SDL_WindowFlags.SDL_WINDOW_RESIZABLE | SDL.SDL_WindowFlags.SDL_WINDOW_SHOWN);
        nint r = SDL.SDL_CreateRenderer(window, -1, 0);
        var renderer = new SDLRenderer(window, r) { HasVideo = hasVideo };
        nint font = SDL_ttf.TTF_OpenFont("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", 22);
        nint texture = hasVideo
            ? SDL.SDL_CreateTexture(r, SDL.SDL_PIXELFORMAT_IYUV, (int)SDL.SDL_TextureAccess.SDL_TEXTUREACCESS_STREAMING, width, height)
            : nint.Zero;

        int cw = (width + 1) / 2, ch = (height + 1) / 2;
        var frame = new byte[width * height + 2 * cw * ch];
        var audio = new byte[AudioChunkBytes];
        Process? video = null, sound = null;
        double startAt = 0;
        long frameIndex = 0;
        var clockWatch = new Stopwatch();
        string lastRanges = "";

        void Open(double at)
        {
            Kill(video);
            Kill(sound);
            video = hasVideo ? Ffmpeg(at, file, "-map", "0:v:0", "-f", "rawvideo", "-pix_fmt", "yuv420p", "-r", $"{Fps}", "-") : null;
            sound = Ffmpeg(at, file, "-map", "0:a:0?", "-vn", "-f", "s16le", "-ac", $"{Channels}", "-ar", $"{SampleRate}", "-");
            startAt = at;
            frameIndex = 0;
            clockWatch.Restart();
        }

        Open(0);
        bool running = true;
        while (running)
        {
            double clock = startAt + frameIndex / (double)Fps;
            bool skip = false;
            while (SDL.SDL_PollEvent(out var e) != 0)
            {
                if (e.type == SDL.SDL_EventType.SDL_QUIT) running = false;
                else if (e.type == SDL.SDL_EventType.SDL_WINDOWEVENT && e.window.windowEvent == SDL.SDL_WindowEventID.SDL_WINDOWEVENT_SIZE_CHANGED)
                    Console.WriteLine($"[Player] Window size changed: {e.window.data1}x{e.window.data2}");
                else if (e.type == SDL.SDL_EventType.SDL_KEYDOWN && e.key.keysym.sym == SDL.SDL_Keycode.SDLK_s) skip = true;
            }
            var range = intro?.IntroRanges.FirstOrDefault(x => clock >= x.start && clock < x.end);
            if (skip && range is { end: > 0 } target)
            {
                Console.WriteLine($"[Player] Skip intro: {clock:F1} s -> {target.end:F1} s");
                Open(target.end);
                intro!.SkipFrame();
                continue;
            }

            bool gotVideo = video != null && video.StandardOutput.BaseStream.ReadAtLeast(frame, frame.Length, false) == frame.Length;
            int audioBytes = sound!.StandardOutput.BaseStream.ReadAtLeast(audio, audio.Length, false);
            if (hasVideo ? !gotVideo : audioBytes == 0) break;

            SDL.SDL_GetWindowSize(window, out int winW, out int winH);
            SDL.SDL_SetRenderDrawColor(r, 0, 0, 0, 255);
            SDL.SDL_RenderClear(r);
            if (gotVideo)
            {
                fixed (byte* y = frame)
                {
                    nint yp = (nint)y, up = yp + width * height, vp = up + cw * ch;
                    intro?.ProcessFrame(yp, width, height, width, clock, duration);
                    foreach (var filter in plugins.OfType<IVideoFilterPlugin>())
                        filter.FilterFrame(yp, up, vp, width, height, width, cw);
                    var whole = new SDL.SDL_Rect { w = width, h = height };
                    SDL.SDL_UpdateYUVTexture(texture, ref whole, yp, width, up, cw, vp, cw);
                }
                double scale = Math.Min(winW / (double)width, winH / (double)height);
                var dst = new SDL.SDL_Rect { w = (int)(width * scale), h = (int)(height * scale) };
                dst.x = (winW - dst.w) / 2;
                dst.y = (winH - dst.h) / 2;
                SDL.SDL_RenderCopy(r, texture, nint.Zero, ref dst);
            }
            if (audioBytes > 0)
            {
                var chunk = audio.AsSpan(0, audioBytes);
                intro?.ProcessAudio(chunk, SampleRate, Channels);
                if (!hasVideo && viz != null)
                {
                    viz.ProcessAudio(chunk, SampleRate, Channels);
                    viz.Render(r, winW, winH);
                }
            }

            int barY = renderer.GetProgressBarY();
            var cue = cues.FirstOrDefault(c => clock >= c.Start && clock < c.End);
            if (cue.Text != null && !plugins.OfType<ISubtitlePlugin>().Any(s => s.HideSubtitles))
                DrawText(r, font, cue.Text, winW / 2, barY - 60, true);
            DrawProgressBar(r, winW, barY, duration > 0 ? clock / duration : 0);
            if (range is { end: > 0 })
                DrawText(r, font, "Skip intro [S]", 40, barY - 60, false);

            SDL.SDL_GetMouseState(out int mouseX, out int mouseY);
            foreach (var ui in plugins.OfType<IUIEffectPlugin>())
                ui.Render(renderer, mouseX, mouseY);
            if (renderer.Tooltip is var (text, tx, ty))
                DrawText(r, font, text, tx + 12, ty + 20, false, winW);
            renderer.Tooltip = null;
            SDL.SDL_RenderPresent(r);

            string ranges = intro == null ? "" : string.Join(", ", intro.IntroRanges.Select(x => $"{x.start:F1}-{x.end:F1} s"));
            if (ranges != lastRanges)
                Console.WriteLine($"[Player] Intro ranges: {(ranges == "" ? "none" : ranges)}");
            lastRanges = ranges;

            frameIndex++;
            int wait = (int)(frameIndex * 1000 / Fps - clockWatch.ElapsedMilliseconds);
            if (wait > 0) Thread.Sleep(wait);
        }

        Kill(video);
        Kill(sound);
        Console.WriteLine("[Player] End of playback");
        if (texture != nint.Zero) SDL.SDL_DestroyTexture(texture);
        SDL.SDL_DestroyRenderer(r);
        SDL.SDL_DestroyWindow(window);
    }

    private static (int Width, int Height, double Duration) Probe(string file)
    {
        using var probe = Process.Start(new ProcessStartInfo("ffprobe",
            ["-v", "error", "-select_streams", "v:0", "-show_entries", "stream=width,height:format=duration", "-of", "default=nw=1", file])
        { RedirectStandardOutput = true })!;
        var values = probe.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim().Split('=', 2)).Where(kv => kv.Length == 2)
            .ToDictionary(kv => kv[0], kv => kv[1]);
        probe.WaitForExit();
        int Int(string k) => values.TryGetValue(k, out var v) && int.TryParse(v, out int n) ? n : 0;
        double.TryParse(values.GetValueOrDefault("duration"), NumberStyles.Float, CultureInfo.InvariantCulture, out double duration);
        return (Int("width"), Int("height"), duration);
    }

    private static Process Ffmpeg(double at, string file, params string[] output)
    {
        var info = new ProcessStartInfo("ffmpeg") { RedirectStandardOutput = true };
        foreach (string a in new[] { "-v", "error", "-nostdin", "-ss", at.ToString(CultureInfo.InvariantCulture), "-i", file }.Concat(output))
            info.ArgumentList.Add(a);
        return Process.Start(info)!;
    }

    private static void Kill(Process? p)
    {
        if (p == null) return;
        if (!p.HasExited) p.Kill();
        p.Dispose();
    }

    /// <summary>SubRip cues: a block with a "start --> end" line and the text lines below it.</summary>
    private static List<(double Start, double End, string Text)> ReadSrt(string path)
    {
        var cues = new List<(double, double, string)>();
        foreach (string block in File.ReadAllText(path).Replace("\r", "").Split("\n\n", StringSplitOptions.RemoveEmptyEntries))
        {
            var lines = block.Split('\n').ToList();
            int t = lines.FindIndex(l => l.Contains("-->"));
            if (t < 0) continue;
            var times = lines[t].Split("-->");
            cues.Add((SrtTime(times[0]), SrtTime(times[1]), string.Join(" ", lines.Skip(t + 1)).Trim()));
        }
        return cues;
    }

    private static double SrtTime(string s) =>
        TimeSpan.ParseExact(s.Trim().Replace('.', ','), @"hh\:mm\:ss\,fff", CultureInfo.InvariantCulture).TotalSeconds;

    private static void DrawProgressBar(nint r, int winW, int y, double fraction)
    {
        var back = new SDL.SDL_Rect { x = 20, y = y, w = winW - 40, h = 6 };
        SDL.SDL_SetRenderDrawColor(r, 80, 80, 90, 255);
        SDL.SDL_RenderFillRect(r, ref back);
        back.w = (int)(back.w * Math.Clamp(fraction, 0, 1));
        SDL.SDL_SetRenderDrawColor(r, 230, 60, 60, 255);
        SDL.SDL_RenderFillRect(r, ref back);
    }

    /// <summary>White text on a dark box at (x, y), or centred on x, kept left of maxRight.</summary>
    private static void DrawText(nint r, nint font, string text, int x, int y, bool centred, int maxRight = int.MaxValue)
    {
        if (font == nint.Zero || text.Length == 0) return;
        nint surface = SDL_ttf.TTF_RenderUTF8_Blended(font, text, new SDL.SDL_Color { r = 255, g = 255, b = 255, a = 255 });
        if (surface == nint.Zero) return;
        nint tex = SDL.SDL_CreateTextureFromSurface(r, surface);
        var size = Marshal.PtrToStructure<SDL.SDL_Surface>(surface);
        SDL.SDL_FreeSurface(surface);
        var dst = new SDL.SDL_Rect { x = Math.Min(centred ? x - size.w / 2 : x, maxRight - size.w - 8), y = y, w = size.w, h = size.h };
        var box = new SDL.SDL_Rect { x = dst.x - 8, y = dst.y - 4, w = dst.w + 16, h = dst.h + 8 };
        SDL.SDL_SetRenderDrawBlendMode(r, SDL.SDL_BlendMode.SDL_BLENDMODE_BLEND);
        SDL.SDL_SetRenderDrawColor(r, 0, 0, 0, 170);
        SDL.SDL_RenderFillRect(r, ref box);
        SDL.SDL_SetRenderDrawBlendMode(r, SDL.SDL_BlendMode.SDL_BLENDMODE_NONE);
        SDL.SDL_RenderCopy(r, tex, nint.Zero, ref dst);
        SDL.SDL_DestroyTexture(tex);
    }
}
