using System;

namespace draleZa.Plugins.IntroSkip;

/// <summary>
/// Wtyczka Intro Skipper: wykrywa czołówkę seriali (fingerprinty
/// odcinków) i filmów (napisy tytułowe), a następnie oferuje jej
/// pominięcie przyciskiem w odtwarzaczu.
/// </summary>
public sealed class IntroSkipPlugin : IIntroSkipPlugin, IDisposable
{
    public string Name => "Intro Skipper";

    public string Description =>
        "Wykrywa czołówkę seriali (fingerprinty odcinków) i filmów " +
        "(napisy tytułowe) i umożliwia jej pominięcie przyciskiem.";

    /// <summary>
    /// The plugin creates and owns this detector. Every property and call delegates to it, and it
    /// is disposed together with the plugin.
    /// </summary>
    private readonly IntroDetector _detector = new();

    /// <summary>Wł./wył. wykrywanie czołówki.</summary>
    public bool Enabled
    {
        get => _detector.Enabled;
        set => _detector.Enabled = value;
    }

    /// <summary>Czas od startu, w którym szukana jest czołówka (s).</summary>
    public double ScanSeconds
    {
        get => _detector.ScanSeconds;
        set => _detector.ScanSeconds = value;
    }

    /// <summary>Koniec wykrytej czołówki (s).</summary>
    public double IntroEndSeconds => _detector.IntroEndSeconds;

    /// <summary>Wszystkie wykryte końce czołówki (s).</summary>
    public System.Collections.Generic.IReadOnlyList<double> IntroEnds => _detector.IntroEnds;

    /// <summary>Wszystkie wykryte odcinki czołówki (start, koniec) w s.</summary>
    public System.Collections.Generic.IReadOnlyList<(double start, double end)> IntroRanges
        => _detector.IntroRanges;

    /// <summary>Kontekst serialu: klucz serialu i klucz odcinka.</summary>
    public void SetSeriesContext(string seriesKey, string episodeKey)
        => _detector.SetSeriesContext(seriesKey, episodeKey);

    /// <summary>
    /// The duration argument is ignored. Opening any track only resets the detector, so detection
    /// restarts for each new track.
    /// </summary>
    public void OnTrackOpened(double duration) => _detector.Reset();

    public bool ProcessFrame(
        nint yPlane, int width, int height, int yStride,
        double clock, double duration)
    {
        // Readiness is checked before the frame size, so frames that arrive before the detector is
        // ready return false without being reported to it at all.
        if (!_detector.IsReady(clock, duration))
            return false;

        // A frame with zero or negative width or height is never passed to Check. It is reported
        // through Skip instead, and the result is always false.
        if (width <= 0 || height <= 0)
        {
            _detector.Skip();
            return false;
        }

        // The result of Check is returned unchanged, once the readiness and size checks have
        // passed.
        return _detector.Check(yPlane, width, height, yStride, clock, duration);
    }

    public void SkipFrame() => _detector.Skip();

    /// <summary>Ustawia klienta serwera mediów używanego przez detektor.</summary>
    public void SetServerClient(MediaServerClient client)
        => _detector.SetServerClient(client);

    /// <summary>Przekazuje próbki audio do detektora.</summary>
    public void ProcessAudio(
        ReadOnlySpan<byte> buffer, int sampleRate, int channels)
        => _detector.ProcessAudio(buffer, sampleRate, channels);

    public void Dispose() => _detector.Dispose();
}
