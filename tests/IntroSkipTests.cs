using System.Diagnostics;
using System.Runtime.InteropServices;
using draleZa.Plugins.IntroSkip;
using Xunit;

[assembly: CollectionBehavior(MaxParallelThreads = 8)]

namespace draleZa.Tests;

/// <summary>Synthetic luma frames and real-time playback through the plugin, as the player feeds it.</summary>
internal static class Footage
{
    public const int W = 128, H = 72;
    private static readonly byte[] QuietAudio = VisualizationTests.Tone(440, 1764, 2, 0.05);

    /// <summary>Each of the 8×8 blocks of the frame gets one luma value.</summary>
    private static void Blocks(byte[] frame, Func<int, int, double> value)
    {
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
                frame[y * W + x] = (byte)Math.Clamp(value(x * 8 / W, y * 8 / H), 0, 255);
    }

    /// <summary>The series' shared opening until sharedSec (a slowly moving pattern), then the episode's own noise.</summary>
    public static Action<byte[], double> Episode(int episode, double sharedSec = 25) => (frame, t) =>
    {
        if (t < sharedSec)
        {
            Blocks(frame, (bx, by) => 128 + 100 * Math.Sin(0.7 * t + bx * 0.9 + by * 0.5) * Math.Cos(0.23 * t + bx * 0.3));
            return;
        }
        var rng = new Random(episode * 100_000 + (int)(t * 2));
        Blocks(frame, (_, _) => rng.Next(256));
    };

    /// <summary>Light lettering on black until titlesSec, then bright moving scenes.</summary>
    public static Action<byte[], double> Film(double titlesSec) => (frame, t) =>
    {
        if (t >= titlesSec)
        {
            Blocks(frame, (bx, by) => 150 + 60 * Math.Sin(t + bx + by));
            return;
        }
        Array.Fill(frame, (byte)16);
        for (int y = 30; y < 40; y++)
            for (int x = 20 + 2 * ((int)t % 4); x < 100; x += 2)
                frame[y * W + x] = 235;
    };

    /// <summary>Feeds every plugin its picture in real time, 25 frames a second; after each frame calls each(clock).</summary>
    public static void Play(double seconds, Action<double>? each, params (IntroSkipPlugin Plugin, Action<byte[], double> Picture)[] plugins)
    {
        var frame = new byte[W * H];
        var handle = GCHandle.Alloc(frame, GCHandleType.Pinned);
        try
        {
            var clock = Stopwatch.StartNew();
            double t;
            while ((t = clock.Elapsed.TotalSeconds) < seconds)
            {
                foreach (var (plugin, picture) in plugins)
                {
                    picture(frame, t);
                    plugin.ProcessFrame(handle.AddrOfPinnedObject(), W, H, W, t, 40);
                    plugin.ProcessAudio(QuietAudio, 44100, 2);
                }
                each?.Invoke(t);
                Thread.Sleep(40);
            }
        }
        finally
        {
            handle.Free();
        }
    }

    public static IntroSkipPlugin Open(string series, string episode, MediaServerClient? server = null)
    {
        var plugin = new IntroSkipPlugin();
        plugin.OnTrackOpened(40);
        if (server != null) plugin.SetServerClient(server);
        plugin.SetSeriesContext(series, episode);
        return plugin;
    }

    /// <summary>Plays one whole episode of a series and saves its fingerprint.</summary>
    public static (double start, double end)[] Watch(string series, int episode, MediaServerClient? server = null)
    {
        using var plugin = Open(series, $"E{episode}", server);
        Play(36, null, (plugin, Episode(episode)));
        return plugin.IntroRanges.ToArray();
    }

    public static void AssertOpening((double start, double end)[] ranges)
    {
        var range = Assert.Single(ranges);
        Assert.InRange(range.start, 0, 1.5);
        Assert.InRange(range.end, 23.5, 27);
    }

    /// <summary>The fingerprint files of a series under the test run's HOME.</summary>
    public static string[] FingerprintFiles(string seriesPrefix) =>
        Directory.GetFiles(Environment.GetEnvironmentVariable("HOME")!, "*.ifp", SearchOption.AllDirectories)
            .Where(f => Path.GetFileName(Path.GetDirectoryName(f))!.StartsWith(seriesPrefix)).ToArray();
}

public class SeriesIntroTests
{
    [Fact]
    public void ALaterEpisodeFindsTheSharedOpeningAndSiblingsLearnIt()
    {
        Assert.Empty(Footage.Watch("Job13 Show", 1));
        Footage.AssertOpening(Footage.Watch("Job13 Show", 2));

        // The third episode knows it from the second one's saved ranges before the opening ends,
        // and its sibling analysis writes it back into the first episode's file.
        double knownAt = double.MaxValue;
        using (var third = Footage.Open("Job13 Show", "E3"))
            Footage.Play(36, t => knownAt = third.IntroRanges.Any(r => r.end > 23) ? Math.Min(knownAt, t) : knownAt, (third, Footage.Episode(3)));
        Assert.InRange(knownAt, 0, 24);

        using var first = Footage.Open("Job13 Show", "E1");
        Footage.AssertOpening(first.IntroRanges.ToArray());
    }
}

public class SharedFingerprintTests
{
    [Fact]
    public void AnEpisodeFindsTheOpeningThroughTheServerWithoutLocalFiles()
    {
        var dir = Directory.CreateTempSubdirectory("draleZa-server-").FullName;
        Footage.Watch("Job15 Show", 1, new MediaServerClient(dir));
        var deadline = Stopwatch.StartNew();
        while (Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length == 0 && deadline.ElapsedMilliseconds < 5000)
            Thread.Sleep(50);
        foreach (string f in Footage.FingerprintFiles("job15-show-"))
            File.Delete(f);

        Footage.AssertOpening(Footage.Watch("Job15 Show", 2, new MediaServerClient(dir)));
    }
}

public class FilmIntroTests
{
    [Fact]
    public void OpeningTitlesOfTenSecondsOrMoreAreFoundWithoutSeriesContext()
    {
        var film = new IntroSkipPlugin();
        var shortTitles = new IntroSkipPlugin();
        var disabled = new IntroSkipPlugin { Enabled = false };
        foreach (var p in new[] { film, shortTitles, disabled })
            p.OnTrackOpened(40);

        Footage.Play(22, null, (film, Footage.Film(15)), (shortTitles, Footage.Film(8)), (disabled, Footage.Film(15)));

        var range = Assert.Single(film.IntroRanges);
        Assert.InRange(range.start, 0, 1);
        Assert.InRange(range.end, 14.5, 16.5);
        Assert.Empty(shortTitles.IntroRanges);
        Assert.Empty(disabled.IntroRanges);
    }
}

public class IntroRuleTests
{
    /// <summary>Checks frames at half-second clock steps straight into a detector (no wall-clock pacing).</summary>
    private static void Feed(IntroDetector detector, Action<byte[], double> picture, double from, double to)
    {
        var frame = new byte[Footage.W * Footage.H];
        var handle = GCHandle.Alloc(frame, GCHandleType.Pinned);
        try
        {
            for (double t = from; t < to; t += 0.5)
            {
                picture(frame, t);
                detector.Check(handle.AddrOfPinnedObject(), Footage.W, Footage.H, Footage.W, t, 60);
            }
        }
        finally
        {
            handle.Free();
        }
    }

    /// <summary>Saves a fingerprint of the picture (by default 40 s whose film titles make the range 0–15 s).</summary>
    private static List<(double Start, double End)> SaveFingerprint(string series, string episode,
        Action<byte[], double>? picture = null, double seconds = 40)
    {
        using var detector = new IntroDetector { SampleIntervalMs = 0 };
        detector.SetSeriesContext(series, episode);
        Feed(detector, picture ?? Footage.Film(15), 0, seconds);
        return detector.IntroRanges.ToList();
    }

    [Fact]
    public void ASavedFingerprintKeepsItsSamplesAndRanges()
    {
        var ranges = SaveFingerprint("Rules Show", "A");
        Assert.Equal([(0d, 15d)], ranges);

        using var same = new IntroDetector();
        same.SetSeriesContext("Rules Show", "A");
        Assert.Equal(ranges, same.IntroRanges);
        Assert.Equal(0, same.SiblingCount);

        using var sibling = new IntroDetector();
        sibling.SetSeriesContext("Rules Show", "B");
        Assert.Equal(1, sibling.SiblingCount);
        Assert.Empty(sibling.IntroRanges);
    }

    [Fact]
    public void TruncatedOrForeignFingerprintFilesAreIgnored()
    {
        SaveFingerprint("Broken Show", "A");
        string file = Assert.Single(Footage.FingerprintFiles("broken-show-"));
        byte[] bytes = File.ReadAllBytes(file);
        string dir = Path.GetDirectoryName(file)!;
        File.WriteAllBytes(Path.Combine(dir, "truncated.ifp"), bytes[..(bytes.Length / 2)]);
        File.WriteAllText(Path.Combine(dir, "foreign.ifp"), "not a fingerprint at all");

        using var detector = new IntroDetector();
        detector.SetSeriesContext("Broken Show", "C");
        Assert.Equal(1, detector.SiblingCount);
    }

    [Fact]
    public void FilmTitlesForgiveSixOtherSamplesAndMustStartInTheFirstFourMinutes()
    {
        using var gap = new IntroDetector { SampleIntervalMs = 0 };
        Feed(gap, Footage.Film(6), 0, 9);
        Feed(gap, Footage.Film(14), 9, 30);
        Assert.Equal([(0d, 14d)], gap.IntroRanges);

        using var split = new IntroDetector { SampleIntervalMs = 0 };
        Feed(split, Footage.Film(6), 0, 9.5);
        Feed(split, Footage.Film(16), 9.5, 30);
        Assert.Empty(split.IntroRanges);

        using var late = new IntroDetector { SampleIntervalMs = 0 };
        Feed(late, Footage.Film(260), 241, 270);
        Assert.Empty(late.IntroRanges);
    }

    [Fact]
    public void ANewEpisodeTakesNoRangesFromTheLastEpisodesMatch()
    {
        SaveFingerprint("Stale Show", "E1", Footage.Episode(1));
        using var detector = new IntroDetector { SampleIntervalMs = 0 };
        detector.SetSeriesContext("Stale Show", "E2");
        // At 13 s the background match finds the shared opening; the next track opens before it is taken.
        Feed(detector, Footage.Episode(2), 0, 14);
        Thread.Sleep(1000);
        detector.Reset();
        detector.SetSeriesContext("Stale Show", "E3");
        Feed(detector, Footage.Episode(3, sharedSec: 0), 0, 14);
        Assert.Empty(detector.IntroRanges);
    }

    [Fact]
    public void ARangeThatTooFewFingerprintsConfirmIsNotWrittenBack()
    {
        // Of seven episodes only A (the longest, so the reference) and B open with the same 20 s
        // still picture: the analysis asks 3 fingerprints to confirm it, and only those 2 do.
        Action<byte[], double> Still(int episode) => (frame, t) =>
        {
            if (t < 20) Array.Fill(frame, (byte)128);
            else Footage.Episode(episode, sharedSec: 0)(frame, t);
        };
        SaveFingerprint("Still Show", "A", Still(1), 45);
        SaveFingerprint("Still Show", "B", Still(2));
        for (int episode = 3; episode <= 7; episode++)
            SaveFingerprint("Still Show", $"E{episode}", Footage.Episode(episode, sharedSec: 0));

        using (var detector = new IntroDetector { SampleIntervalMs = 0 })
        {
            detector.SetSeriesContext("Still Show", "E8");
            Thread.Sleep(5000);
            Feed(detector, Footage.Episode(8, sharedSec: 0), 0, 31);
            Thread.Sleep(1000);
        }

        using var b = new IntroDetector();
        b.SetSeriesContext("Still Show", "B");
        Assert.Empty(b.IntroRanges);
    }

    [Fact]
    public void AnotherSeriesOpenedBeforeTheServerAnsweredGetsNoSiblingsFromIt()
    {
        var server = new MediaServerClient(Directory.CreateTempSubdirectory("draleZa-server-").FullName);
        SaveFingerprint("Old Show", "E1");
        byte[] fingerprint = File.ReadAllBytes(Assert.Single(Footage.FingerprintFiles("old-show-")));
        for (int episode = 1; episode <= 5; episode++)
            server.UploadIntroFingerprintAsync("Old Show", $"E{episode}", Convert.ToBase64String(fingerprint)).Wait();

        using var detector = new IntroDetector();
        detector.SetServerClient(server);
        detector.SetSeriesContext("Old Show", "E6");
        detector.SetSeriesContext("New Show", "E1");
        Thread.Sleep(1000);
        Assert.Equal(0, detector.SiblingCount);
    }
}
