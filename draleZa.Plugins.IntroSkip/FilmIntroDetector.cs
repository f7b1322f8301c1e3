namespace draleZa.Plugins.IntroSkip;

/// <summary>
/// Wykrywa czołówkę filmu z jasności obrazu: napisy tytułowe to ciemny ekran
/// z jasnymi literami. Wywoływany mniej więcej co 500 ms; ciąg takich klatek
/// trwający co najmniej 10 s jest zwracany raz jako (start, koniec).
/// </summary>
internal sealed class FilmIntroDetector : IDisposable
{
    private const int DarkLuma = 48;
    private const int LightLuma = 160;
    private const double MinDarkFrac = 0.80;
    private const double MinLightFrac = 0.003;
    private const double MaxLightFrac = 0.20;
    private const double MaxRunStartSec = 240d;
    private const int ForgivenSamples = 6;       // ok. 3 s innych klatek nie przerywa napisów
    private const double MinRunSec = 10d;
    private const double SampleSec = 0.5;

    public bool Enabled { get; set; } = true;

    private double? _runStart;
    private double _lastTitleSec;
    private int _misses;
    private bool _found;

    public void Reset()
    {
        _runStart = null;
        _misses = 0;
        _found = false;
    }

    /// <summary>
    /// Zwraca (start, koniec) napisów tytułowych raz, gdy ich ciąg się skończył
    /// i trwał co najmniej 10 s; poza tym null.
    /// </summary>
    public (double, double)? Check(nint yPlane, int width, int height, int yStride, double clock)
    {
        if (!Enabled || _found || width <= 0 || height <= 0) return null;

        if (IsTitleFrame(yPlane, width, height, yStride))
        {
            // A run may only begin within the first MaxRunStartSec of playback.
            if (_runStart == null && clock > MaxRunStartSec) return null;
            _runStart ??= clock;
            _lastTitleSec = clock;
            _misses = 0;
            return null;
        }

        if (_runStart == null || ++_misses <= ForgivenSamples) return null;

        // The 7th other sample in a row ends the run half a sample after its last title frame.
        double start = _runStart.Value, end = _lastTitleSec + SampleSec;
        _runStart = null;
        _misses = 0;
        if (end - start < MinRunSec) return null;
        _found = true;
        return (start, end);
    }

    private static unsafe bool IsTitleFrame(nint yPlane, int width, int height, int yStride)
    {
        // Every 4th pixel of every 4th row is enough to tell a dark screen with lettering.
        var p = (byte*)yPlane;
        int total = 0, dark = 0, light = 0;
        for (int y = 0; y < height; y += 4)
        {
            var row = p + (long)y * yStride;
            for (int x = 0; x < width; x += 4)
            {
                byte v = row[x];
                if (v < DarkLuma) dark++;
                else if (v >= LightLuma) light++;
                total++;
            }
        }
        return dark >= total * MinDarkFrac
               && light >= total * MinLightFrac
               && light <= total * MaxLightFrac;
    }

    public void Dispose() => _runStart = null;
}
