using System.Collections.Concurrent;
using System.IO;

namespace draleZa.Plugins.IntroSkip;

/// <summary>
/// Wykrywa powtarzającą się czołówkę wideo niezależnie od zmiennego audio.
///
/// Algorytm: co SampleIntervalMs liczony jest 64-bajtowy sygnaturę z jasności
/// mikro-bloków 8×8 klatki Y-plane. Sygnatury kolejnych odcinków z tej samej
/// serii powinny być identyczne w miejscu czołówki (ta sama animacja,
/// prawdopodobnie przesunięta o kilka próbek). Co 2 s seria sygnatur
/// jest porównywana z zapisanymi seriami rodzeństwa (ten sam klucz serii,
/// inny identyfikator odcinka) metodą najdłuższego ciągłego dopasowania
/// z dopuszczalnym przesunięciem. Po ScanSeconds fingerprint jest zapisywany.
/// </summary>
internal sealed class IntroDetector : IDisposable
{
    private const int SigSize = 64;
    private const int MaxShiftSamples = 30;   // przesunięcie animacji czołówki względem innego odcinka
    private const int MinRunSamples = 20;     // min. ok. 10 s wspólnej animacji
    private const int DivergeSamples = 6;     // ok. 3 s rozbieżności kończy czołówkę
    private const double MaxRunStartSec = 240d;
    private const double MaxIntroLenSec = 150d;
    private const int MaxIntroRanges = 2;   // maks. 2 czołówki na odcinek (OP i ED)
    private const double MergeGapSec = 20d; // nowa czołówka blisko istniejącej → scal
    private const int KnownIntroExtSamples = 40; // maks. ekstrapolacja znanej czołówki (ok. 20 s) w każdą stronę
    private const double MatchMaxAbsDiff = 22d;  // maks. średnia |Y - Y| w 64-bajtowej sygnaturze (~0-255)
    private const int MinSeqForSave = 60;
    private const double MinIntroEndSec = 10d;    // fragmenty kończące się przed 10 s to prawie na pewno nie czołówka
    private const int MaxAudioRmsDiff = 60;        // maks. różnica bajtu głośności (RMS×1000, 0-255)
    private const double KnownIntroMinMatchFrac = 0.55;

    private bool _enabled = true;
    public bool Enabled
    {
        get => _enabled;
        set
        {
            _enabled = value;
            // The film detector is switched together with this one, so neither keeps sampling when
            // disabled.
            _filmIntro.Enabled = value;
        }
    }
    public double ScanSeconds { get; set; } = 600;          // 10 minut skanowania na odcinek
    public double SampleIntervalMs { get; set; } = 500;     // próbka co 500 ms

    /// <summary>Lista progów wyjścia z czołówki w obrębie bieżącego odcinka (sekundy odtwarzania).</summary>
    public List<double> IntroEnds { get; } = new();

    /// <summary>Ostatnio wykryty koniec czołówki w bieżącym odcinku (sekundy), lub 0 jeśli brak.</summary>
    public double IntroEndSeconds { get; private set; }

    private static readonly string RootDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".config", "welralia-player", "intros");

    private readonly List<(float sec, byte[] sig, byte rms)> _seq = new();  // (czas, sygnatura, próg dźwięku)
    private readonly List<FpData> _siblings = new();
    private int _siblingAnalysisForCount = -1;
    private readonly ConcurrentDictionary<int, int> _knownTryAtSeq = new(); // kiedy ostatnio próbowano dopasować znane czołówki danego rodzeństwa
    private readonly HashSet<string> _loadedEpisodeKeys = new(StringComparer.OrdinalIgnoreCase);

    private long _lastCheckTicks;
    private bool _scanDone;
    private long _siblingsChangedAt;
    private volatile List<(FpData Sib, double Start, double End)>? _pendingSibRanges;
    private volatile List<(double, double)>? _pendingCurRanges;
    // Reset and SetSeriesContext raise it under the _siblings lock; background work remembers the
    // value it started with and publishes nothing once it has changed.
    private int _generation;

    /// <summary>Wykryte przedziały czołówek w bieżącym odcinku (sekundy).</summary>
    public List<(double Start, double End)> IntroRanges { get; } = new();

    private long _lastMatchTicks;
    private int[]? _shiftCache;
    private int _shiftCacheAtSeq;
    private volatile bool _shiftCacheDirty;
    private volatile bool _matchRunning;
    private volatile List<(double Start, double End)>? _pendingMatchRanges;

    private readonly FilmIntroDetector _filmIntro = new();
    private string? _seriesKey;
    private string? _episodeKey;
    private string? _seriesDir;
    private bool _saved;
    private readonly object _audioLock = new();
    private MediaServerClient? _server;
    private float _audioRms;

    public int SeqCount => _seq.Count;
    public int SiblingCount => _siblings.Count;

    public void Reset()
    {
        // Zapisz poprzedni odcinek, gdy ma dość próbek — tak RAM jest zwalniany szybko
        // (zamiast trzymać sekwencję do samego Dispose).
        lock (_siblings) SaveFingerprint();
        _seq.Clear();
        lock (_siblings) { _siblings.Clear(); _generation++; }
        _shiftCacheDirty = true;
        _knownTryAtSeq.Clear();
        _loadedEpisodeKeys.Clear();
        _siblingAnalysisForCount = -1;
        _pendingSibRanges = null;
        _pendingCurRanges = null;
        _pendingMatchRanges = null;
        _lastCheckTicks = 0;
        _lastMatchTicks = 0;
        _scanDone = false;
        _saved = false;
        _seriesKey = null;
        _episodeKey = null;
        _seriesDir = null;
        IntroEndSeconds = 0;
        IntroEnds.Clear();
        IntroRanges.Clear();
        _filmIntro.Reset();
        lock (_audioLock) _audioRms = 0;
    }

    /// <summary>Ustawia połączenie z bibliotekowym serwerem — udostępnia wspólne fingerprinty.</summary>
    public void SetServerClient(MediaServerClient? client)
    {
        _server = client;
        if (client != null)
            Console.Error.WriteLine("[Intro] Klient serwera ustawiony — fingerprinty będą współdzielone");
        else
            Console.Error.WriteLine("[Intro] Brak serwera — tryb offline (tylko lokalne fingerprinty)");
    }

    /// <summary>Ustawia kontekst bieżącego odcinka: klucz serii i klucz odcinka.
    /// Musi być wywołane przed pierwszym Check — ustala, gdzie zapisać fingerprint
    /// i gdzie szukać fingerprintów rodzeństwa.</summary>
    public void SetSeriesContext(string seriesKey, string episodeKey)
    {
        if (string.IsNullOrWhiteSpace(seriesKey)) return;
        seriesKey = seriesKey.Trim();
        // A blank episode key becomes "ep", so every unnamed episode of a series shares one file
        // name.
        episodeKey = string.IsNullOrWhiteSpace(episodeKey) ? "ep" : episodeKey.Trim();
        // The series key is compared ignoring case and the episode key exactly, so a repeat call
        // for the same episode keeps samples and siblings.
        if (string.Equals(_seriesKey, seriesKey, StringComparison.OrdinalIgnoreCase)
            && _episodeKey == episodeKey) return; // ten sam odcinek - bez zmian

        _seriesKey = seriesKey;
        _episodeKey = episodeKey;
        _seriesDir = Path.Combine(RootDir, Sanitize(seriesKey));

        lock (_siblings) { _siblings.Clear(); _generation++; } // nowa seria - stare rodzeństwo trzeba wczytać od nowa

        _shiftCacheDirty = true;
        _knownTryAtSeq.Clear();
        _siblingAnalysisForCount = -1;
        _pendingSibRanges = null;
        _pendingCurRanges = null;
        _pendingMatchRanges = null;
        _loadedEpisodeKeys.Clear();
        // Both the raw and the sanitized own key are recorded, so server entries for this episode
        // are not added as siblings.
        _loadedEpisodeKeys.Add(episodeKey);
        _loadedEpisodeKeys.Add(Sanitize(episodeKey));

        // Wczytaj lokalnie zapisane fingerprinty (szybki start — pokrywają części/odcinki już obejrzane wcześniej)
        int localCount = 0;
        try
        {
            if (Directory.Exists(_seriesDir))
            {
                string ownFile = Sanitize(episodeKey) + ".ifp";
                foreach (string f in Directory.GetFiles(_seriesDir, "*.ifp"))
                {
                    FpData? fp = LoadFingerprint(f);
                    if (string.Equals(Path.GetFileName(f), ownFile, StringComparison.OrdinalIgnoreCase))
                    {
                        // Własny fingerprint tego odcinka — np. zapisany poprzednim dekodowaniem tego
                        // samego pliku. Dostarcza znane czołówki, ale NIE jest rodzeństwem.
                        if (fp != null && fp.Ranges.Count > 0 && IntroRanges.Count == 0)
                        {
                            foreach (var r in fp.Ranges) { IntroRanges.Add(r); IntroEnds.Add(r.End); }
                            IntroRanges.Sort((a, b) => a.Start.CompareTo(b.Start));
                            IntroEnds.Sort();
                            IntroEndSeconds = fp.IntroEnd;
                            Console.Error.WriteLine($"[Intro] Znane czołówki z własnego fingerprintu: {string.Join(", ", fp.Ranges.Select(r => $"{r.Start:F1}–{r.End:F1}s"))}");
                        }
                        continue;
                    }
                    // Files with fewer than MinSeqForSave samples are skipped, the same minimum
                    // used for saving.
                    if (fp == null || fp.Samples.Length < MinSeqForSave) continue;
                    lock (_siblings) _siblings.Add(fp);
                    _siblingsChangedAt = Environment.TickCount64;
                    string episodeFromFile = Path.GetFileNameWithoutExtension(f);
                    _loadedEpisodeKeys.Add(episodeFromFile);
                    localCount++;
                }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[Intro] Błąd ładowania lokalnych fingerprintów: " + ex.Message);
        }

        Console.Error.WriteLine($"[Intro] Kontekst: '{seriesKey}' / '{episodeKey}' — {localCount} lokalnych fingerprintów rodzeństwa");

        // Pobierz fingerprinty z serwera — wzbogaca puli o odcinki skanowane przez innych użytkowników
        if (_server is { IsConnected: true })
            _ = FetchServerFingerprintsAsync(seriesKey, episodeKey, _generation);
    }

    private async Task FetchServerFingerprintsAsync(string seriesKey, string episodeKey, int generation)
    {
        try
        {
            Console.Error.WriteLine($"[Intro] Pobieranie fingerprintów serii '{seriesKey}' z serwera...");
            var fps = await _server!.GetIntroFingerprintsAsync(seriesKey);
            int added = 0;
            int knownCount = 0;

            // The answer is taken under the _siblings lock, as the decoder thread changes the same
            // lists under it; an answer for an episode or series that is no longer open is dropped.
            lock (_siblings)
            {
                if (generation != _generation) return;

                foreach (var (ep, dataB64, _, _) in fps)
                {
                    var fp = DecodeIfpBase64(dataB64);
                    if (fp == null || fp.Samples.Length < MinSeqForSave) continue;

                    if (string.Equals(ep, episodeKey, StringComparison.OrdinalIgnoreCase))
                    {
                        // Własny fingerprint z serwera — znane czołówki, nie rodzeństwo (patrz SetSeriesContext)
                        if (fp.Ranges.Count > 0 && IntroRanges.Count == 0)
                        {
                            foreach (var r in fp.Ranges) { IntroRanges.Add(r); IntroEnds.Add(r.End); }
                            IntroRanges.Sort((a, b) => a.Start.CompareTo(b.Start));
                            IntroEnds.Sort();
                            IntroEndSeconds = fp.IntroEnd;
                            knownCount++;
                            Console.Error.WriteLine($"[Intro] Znane czołówki z fingerprintu serwera (odc. '{ep}'): {string.Join(", ", fp.Ranges.Select(r => $"{r.Start:F1}–{r.End:F1}s"))}");
                        }
                        continue;
                    }

                    string sanitized = Sanitize(ep);
                    // Episodes already loaded from local files, raw or sanitized, are not added a
                    // second time.
                    if (_loadedEpisodeKeys.Contains(ep) || _loadedEpisodeKeys.Contains(sanitized)) continue;

                    _siblings.Add(fp);
                    _siblingsChangedAt = Environment.TickCount64;
                    _loadedEpisodeKeys.Add(ep);
                    _loadedEpisodeKeys.Add(sanitized);
                    added++;
                    _shiftCacheDirty = true;
                }
            }

            Console.Error.WriteLine($"[Intro] Pobrano {fps.Count} fingerprintów z serwera ({added} dodanych jako rodzeństwo, {knownCount} ze znanym końcem czołówki)");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[Intro] Błąd pobierania fingerprintów z serwera: " + ex.Message);
        }
    }

    /// <summary>
    /// Czy bieżącą klatkę należy próbkować: w oknie skanowania i nie częściej niż co SampleIntervalMs.
    /// </summary>
    public bool IsReady(double clock, double duration)
    {
        if (!Enabled) return false;
        if (clock < 0 || clock > ScanSeconds) return false;
        if (duration <= 1) return false;
        // Nie skanuj jeżeli jesteśmy daleko od początku a nie dodaliśmy żadnej próbki
        if (_seq.Count == 0 && clock > 5)
        {
            if (clock < MinIntroEndSec)
                Console.Error.WriteLine($"[Intro] IsReady: pomijam klatkę clock={clock:F1}s — wznowienie od połowy utworu, fingerprint niekompletny");
            return false;
        }
        // Nie duplikuj sygnatury dla tej samej klatki (zegar się wstrzymał)
        if (_seq.Count > 0 && Math.Abs(clock - _seq[^1].sec) < 0.3) return false;
        if (Environment.TickCount64 - _lastCheckTicks < SampleIntervalMs) return false;
        return true;
    }

    /// <summary>
    /// Dodaje próbkę bieżącej klatki. Zwraca true, gdy dodano lub rozszerzono przedział czołówki.
    /// </summary>
    public bool Check(nint yPlane, int width, int height, int yStride, double clock, double duration)
    {
        // Klatka ze wstecz (skok z końca odcinka na początek) — reset sekwencji żeby nie fałszować trwania czołówki
        if (_seq.Count > 0 && clock < _seq[^1].sec - 2)
        {
            Console.Error.WriteLine($"[Intro] Cofnięcie odtwarzania (clock={clock:F1}s < ostatnia próbka={_seq[^1].sec:F1}s) — reset sekwencji");
            _seq.Clear();
            _scanDone = false;
            _saved = false;
            _shiftCacheDirty = true;
            _knownTryAtSeq.Clear();
            _siblingAnalysisForCount = -1;
            _filmIntro.Reset();
            IntroEndSeconds = 0;
        }

        _lastCheckTicks = Environment.TickCount64;
        var sig = ComputeSignature(yPlane, width, height, yStride);
        byte rms;
        lock (_audioLock)
            rms = (byte)Math.Clamp(_audioRms * 1000, 0, 255);
        _seq.Add(((float)clock, sig, rms));

        // Po ScanSeconds zapisz fingerprint na dysk - zawsze, nawet gdy analiza
        // czołówki jeszcze trwa, żeby odcinki było widać dla rodzeństwa.
        if (clock > ScanSeconds - 1 && !_scanDone)
        {
            _scanDone = true;
            lock (_siblings) SaveFingerprint();
        }

        bool introFound = false;
        
        // Sprawdź czy wykryliśmy czołówkę na podstawie zmiany jasności (filmowa czołówka)
        var filmIntroRange = _filmIntro.Check(yPlane, width, height, yStride, clock);
        if (filmIntroRange.HasValue)
        {
            var (introStart, introEnd) = filmIntroRange.Value;
            lock (_siblings) introFound = AddOrMergeIntroRange(introStart, introEnd);
        }
        
        // Matching needs at least 26 samples (about 13 s), which is more than MinRunSamples.
        if (_siblings.Count == 0 || _seq.Count < 26) return introFound;
        int generation = _generation;

        // Analiza rodzeństw: wykrywanie na podstawie audio i sekwencji klatek
        // Analizuj po zebraniu wystarczającej ilości próbek dla wszystkich rodzeństw (60+)
        if (_siblings.Count >= 2 && _siblingAnalysisForCount != _siblings.Count && _seq.Count >= MinSeqForSave && Environment.TickCount64 - _siblingsChangedAt >= 5000)
        {
            // The count is recorded before the task starts, so the next Check does not start a
            // second analysis for the same set.
            _siblingAnalysisForCount = _siblings.Count;
            FpData[] sibs;
            lock (_siblings) sibs = _siblings.ToArray();
            // The worker gets array copies, because _seq and _siblings keep changing on this
            // thread.
            var cur0 = _seq.ToArray();
            _ = Task.Run(() => AnalyzeSiblings(sibs, cur0, generation));
        }

        // Dopasowywanie klatek jest kosztowne — tylko co 2s i w tle, nie na wątku dekodera.
        long now = Environment.TickCount64;
        if (now - _lastMatchTicks < 2000) return introFound;
        _lastMatchTicks = now;
        bool addedRange;
        lock (_siblings) addedRange = DrainPendingRanges() | introFound;
        // Only one background match runs at a time; its result is picked up in a later Check
        // through _pendingMatchRanges.
        if (!_matchRunning)
        {
            _matchRunning = true;
            var cur = _seq.ToArray();
            FpData[] sibs;
            lock (_siblings) sibs = _siblings.ToArray();
            _ = Task.Run(() =>
            {
                List<(double Start, double End)>? res = null;
                try { res = MatchIntroRanges(cur, sibs); }
                catch (Exception ex) { Console.Error.WriteLine("[Intro] MatchIntroRanges (tło) błąd: " + ex.Message); }
                lock (_siblings)
                {
                    // A match that Reset or SetSeriesContext overtook gives no ranges, and the
                    // shift cache and known-range marks it left behind are cleared again.
                    if (generation == _generation) _pendingMatchRanges = res;
                    else { _shiftCacheDirty = true; _knownTryAtSeq.Clear(); }
                }
                _matchRunning = false;
            });
        }
        var pending = _pendingMatchRanges;
        if (pending != null)
        {
            _pendingMatchRanges = null;
            if (pending.Count > 0)
                Console.Error.WriteLine($"[Intro] MatchIntroRanges: {pending.Count} kandydatów: [{string.Join(", ", pending.Select(r => $"{r.Start:F1}–{r.End:F1}"))}] (seq={_seq.Count}, siblings={_siblings.Count})");
            foreach (var (start, end) in pending)
                lock (_siblings) addedRange |= AddOrMergeIntroRange(start, end);
        }
        // A changed range clears the saved flag, so the next SaveFingerprint writes the new
        // ranges.
        if (addedRange) _saved = false;
        return addedRange;
    }

    /// <summary>Dodaje nowy fragment czołówki lub scala z istniejącym.</summary>
    private bool AddOrMergeIntroRange(double start, double end)
    {
        if (end < MinIntroEndSec)
        {
            Console.Error.WriteLine($"[Intro] Wykryto krótki fragment {start:F1}–{end:F1}s (< {MinIntroEndSec}s) — ignoruję, to nie czołówka (odc. '{_episodeKey}')");
            return false;
        }
        // The range is cut down from its end, so the start found is kept.
        if (end - start > MaxIntroLenSec)
            end = start + MaxIntroLenSec;

        // Szukaj nakładającego się lub bliskiego istniejącego segmentu
        int mergeIdx = -1;
        for (int i = 0; i < IntroRanges.Count; i++)
        {
            var existing = IntroRanges[i];
            // The first range within MergeGapSec on either side absorbs the new one; only the
            // index is updated, because merging with a neighbour inside the gap keeps the order by
            // start.
            if (start <= existing.End + MergeGapSec && end >= existing.Start - MergeGapSec)
            {
                mergeIdx = i;
                break;
            }
        }

        if (mergeIdx >= 0)
        {
            var existing = IntroRanges[mergeIdx];
            var merged = (Start: Math.Min(existing.Start, start), End: Math.Max(existing.End, end));
            if (merged.End - merged.Start > MaxIntroLenSec)
                merged = (merged.Start, merged.Start + MaxIntroLenSec);
            if (merged == existing) return false;
            IntroRanges[mergeIdx] = merged;
            IntroEnds[mergeIdx] = merged.End;
            if (IntroEndSeconds <= 0) IntroEndSeconds = merged.End;
            return true;
        }

        // Nowy segment
        if (IntroRanges.Count >= MaxIntroRanges)
        {
            // Limit — scal z najbliższym
            int nearestIdx = 0;
            double nearestGap = double.MaxValue;
            for (int i = 0; i < IntroRanges.Count; i++)
            {
                double gap = start > IntroRanges[i].End ? start - IntroRanges[i].End :
                             end < IntroRanges[i].Start ? IntroRanges[i].Start - end : 0;
                if (gap < nearestGap) { nearestGap = gap; nearestIdx = i; }
            }
            var existing = IntroRanges[nearestIdx];
            var merged = (Start: Math.Min(existing.Start, start), End: Math.Max(existing.End, end));
            if (merged.End - merged.Start > MaxIntroLenSec)
                merged = (merged.Start, merged.Start + MaxIntroLenSec);
            if (merged == existing) return false;
            IntroRanges[nearestIdx] = merged;
            IntroEnds[nearestIdx] = merged.End;
            // IntroEnds is sorted separately from IntroRanges, so after this sort its indices may
            // no longer match IntroRanges.
            IntroEnds.Sort();
            return true;
        }

        IntroRanges.Add((start, end));
        IntroRanges.Sort((a, b) => a.Start.CompareTo(b.Start));
        IntroEnds.Add(end);
        IntroEnds.Sort();
        Console.Error.WriteLine($"[Intro] Wykryto czołówkę #{IntroRanges.Count}: {start:F1}–{end:F1}s (odc. '{_episodeKey}')");
        if (IntroEndSeconds <= 0) IntroEndSeconds = end;
        return true;
    }

    /// <summary>Przejmuje wyniki analizy rodzeństw (wykonanej w tle)
    /// na wątek dekodera — tylko tutaj wolno zmieniać pola, które czyta skok.</summary>
    private bool DrainPendingRanges()
    {
        var sib = _pendingSibRanges;
        var cur = _pendingCurRanges;
        if (sib == null && cur == null) return false;
        _pendingSibRanges = null;
        _pendingCurRanges = null;

        bool addedRange = false;

        // Przedziały czołówek znalezione w fingerprintach rodzeństw
        if (sib != null)
        {
            foreach (var (fp, s0, e0) in sib)
            {
                lock (fp.Ranges)
                {
                    if (!fp.Ranges.Any(r => s0 <= r.End + MinIntroEndSec && e0 >= r.Start - MinIntroEndSec))
                    {
                        fp.Ranges.Add((s0, e0));
                        fp.Ranges.Sort((a, b) => a.Start.CompareTo(b.Start));
                    }
                }
                int idx;
                lock (_siblings) idx = _siblings.IndexOf(fp);
                if (idx >= 0) _knownTryAtSeq.TryRemove(idx, out _);
                addedRange = true;
            }
        }

        // Przedziały wykryte przez proste dopasowanie znanych czołówek
        if (cur != null)
        {
            foreach (var (s0, e0) in cur)
                addedRange |= AddOrMergeIntroRange(s0, e0);
        }

        return addedRange;
    }

    /// <summary>Wołane po skoku pozycji odtwarzania — odsuwa następne próbkowanie o SampleIntervalMs.</summary>
    public void Skip()
    {
        _lastCheckTicks = Environment.TickCount64;
    }

    /// <summary>Wołane przez dekoder dla każdego pakietu audio — liczy moc dźwięku.
    /// Z bufora czytanych jest ok. 512 próbek, a wątek audio nie tonie w analizie.</summary>
    public void ProcessAudio(ReadOnlySpan<byte> buffer, int sampleRate, int channels)
    {
        int count = buffer.Length / 2;
        if (count == 0) return;
        double sum = 0;
        // At most about 512 16-bit samples are read per buffer by stepping through it; channels
        // are not told apart, so interleaved samples are treated as one stream.
        int step = Math.Max(1, count / 512);
        int n = 0;
        for (int i = 0; i + 1 < buffer.Length; i += step * 2)
        {
            // The sample is read as little-endian signed 16-bit PCM and scaled to -1..1.
            double s = (short)(buffer[i] | (buffer[i + 1] << 8)) / 32768.0;
            sum += s * s;
            n++;
        }
        if (n == 0) return;
        float rms = (float)Math.Sqrt(sum / n);
        // The first value is taken as is; after that, the level is smoothed with a 0.9/0.1 moving
        // average so one loud packet has little effect.
        lock (_audioLock) _audioRms = _audioRms <= 0 ? rms : _audioRms * 0.9f + rms * 0.1f;
    }

    /// <summary>
    /// Porównuje bieżącą sekwencję sygnatur z poprzednimi odcinkami tej samej serii
    /// metodą najdłuższego ciągłego dopasowania z dopuszczalnym przesunięciem.
    /// Zwraca listę WSZYSTKICH wykrytych ciągłych fragmentów wspólnej animacji
    /// (linie pomiędzy nimi to zwykłe sceny różniące się między odcinkami).
    /// </summary>
    private List<(double Start, double End)> MatchIntroRanges(
        (float sec, byte[] sig, byte rms)[] cur,
        FpData[] sibs)
    {
        var ranges = new List<(double Start, double End)>();
        if (cur.Length < MinRunSamples) return ranges;

        // Znane przedziały rodzeństwa — dopasuj je do bieżącej sekwencji
        // (ponownie dopiero po MinRunSamples nowych próbkach).
        for (int i = 0; i < sibs.Length; i++)
        {
            var sib = sibs[i];
            List<(double Start, double End)> knownRanges;
            lock (sib.Ranges) knownRanges = sib.Ranges.ToList();
            if (knownRanges.Count == 0) continue;

            // Each sibling's known ranges are tried again only after MinRunSamples new samples;
            // entries are keyed by sibling index, so Reset and SetSeriesContext clear them
            // whenever the list changes.
            if (_knownTryAtSeq.TryGetValue(i, out int atSeq) && cur.Length - atSeq < MinRunSamples) continue;
            _knownTryAtSeq[i] = cur.Length;

            foreach (var (knownStart, knownEnd) in knownRanges)
            {
                var matchResult = MatchKnownIntro(cur, sib, knownStart, knownEnd);
                if (matchResult.HasValue)
                {
                    ranges.Add(matchResult.Value);
                }
            }
        }

        if (sibs.Length > 0)
        {
            // The shift cache is stored per sibling index, so it is dropped whenever siblings were
            // added or cleared.
            if (_shiftCacheDirty) { _shiftCache = null; _shiftCacheDirty = false; }
            // Przesunięcie animacji względem każdego rodzeństwa przeliczane
            // co MinRunSamples nowych próbek.
            int[] shifts;
            // Shifts are recalculated when the sibling count changed or MinRunSamples new samples
            // came in, because the best alignment can move as cur grows.
            if (_shiftCache is null || _shiftCache.Length != sibs.Length || cur.Length - _shiftCacheAtSeq >= MinRunSamples)
            {
                var computed = new int[sibs.Length];
                for (int i = 0; i < sibs.Length; i++)
                    computed[i] = BestShift(cur, sibs[i]);
                _shiftCache = computed;
                _shiftCacheAtSeq = cur.Length;
            }
            shifts = _shiftCache;
            for (int i = 0; i < sibs.Length && i < shifts.Length; i++)
                ranges.AddRange(MatchContiguousRuns(cur, sibs[i], shifts[i]));
        }

        ranges.Sort((a, b) => a.Start.CompareTo(b.Start));
        // Scal przedziały oddalone o mniej niż 5s
        for (int i = ranges.Count - 1; i > 0; i--)
        {
            // Ranges under 5 s apart are joined; the loop walks backwards so RemoveAt does not
            // skip entries.
            if (ranges[i].Start - ranges[i - 1].End < 5)
            {
                ranges[i - 1] = (ranges[i - 1].Start, Math.Max(ranges[i - 1].End, ranges[i].End));
                ranges.RemoveAt(i);
            }
        }

        return ranges;
    }

    private static int BestShift((float sec, byte[] sig, byte rms)[] cur, FpData sib)
    {
        var sibSamples = sib.Samples;
        byte[]? mask = sib.Mask;
        double maxDiff = MaxDiffFor(sib);
        // Only the first 480 samples (about 4 min at 500 ms) are aligned, which limits cost to 61
        // shifts × 480 comparisons.
        int winLen = Math.Min(cur.Length, 480); // ~4 min okna porównania
        int best = -1;
        int bestShift = 0;
        // Sprawdź przesunięcia -30..+30 próbek (-15..+15 sekund przesunięcia animacji)
        for (int shift = -MaxShiftSamples; shift <= MaxShiftSamples; shift++)
        {
            int run = 0, bestRun = 0;
            for (int i = 0; i < winLen; i++)
            {
                int j = i + shift;
                if (j >= 0 && j < sibSamples.Length && SimilarMask(cur[i], sibSamples[j], mask, maxDiff)) { run++; if (run > bestRun) bestRun = run; }
                else run = 0;
            }
            // Ties keep the earliest shift tried, starting at -MaxShiftSamples, because only a
            // strictly longer run replaces the best.
            if (bestRun > best)
            {
                best = bestRun;
                bestShift = shift;
            }
        }

        return bestShift;
    }

    // Ciągłe przedziały dopasowania przy stałym przesunięciu animacji (shift).
    private List<(double Start, double End)> MatchContiguousRuns((float sec, byte[] sig, byte rms)[] cur, FpData sib, int shift)
    {
        var sibSamples = sib.Samples;
        byte[]? mask = sib.Mask;
        double maxDiff = MaxDiffFor(sib);
        // Half a sample interval in seconds is added to the last match, so the range covers that
        // sample's whole period.
        double half = SampleIntervalMs / 2000.0;
        var runs = new List<(double Start, double End)>();
        int runStart = -1, lastMatch = -1, misses = 0;

        void CloseRun()
        {
            if (runStart >= 0 && lastMatch - runStart + 1 >= MinRunSamples
                && cur[runStart].sec <= MaxRunStartSec)
            {
                double end = cur[lastMatch].sec + half;
                // A run ending within 30 s of the end of the scan may be cut off by the window and
                // not really have ended, so it is dropped.
                if (end <= ScanSeconds - 30) // wykryte w ciągu 30s przed końcem skanowania — odrzuć
                {
                    runs.Add((cur[runStart].sec, end));
                }
            }
            runStart = -1;
            misses = 0;
        }

        for (int i = 0; i < cur.Length; i++)
        {
            int j = i + shift;
            bool match = j >= 0 && j < sibSamples.Length && SimilarMask(cur[i], sibSamples[j], mask, maxDiff);
            if (match)
            {
                if (runStart < 0) runStart = i;
                lastMatch = i;
                misses = 0;
            }
            else if (runStart >= 0)
            {
                // Wybacz pojedyncze rozbieżności - animacje czołówki zawierają fragmenty
                // z migotaniem lub losowością renderingu, np. błyski świec
                if (++misses > DivergeSamples)
                {
                    CloseRun();
                }
            }
        }
        CloseRun();

        return runs;
    }

    private static double MaxDiffFor(FpData sib)
    {
        if (sib.Mask != null) return MaskedMatchMaxAbsDiff;
        return MatchMaxAbsDiff;
    }

    private static bool Similar(in (float sec, byte[] sig, byte rms) a, in (float sec, byte[] sig, byte rms) b)
        => SimilarMask(a, b, null, MatchMaxAbsDiff);

    private static bool SimilarMask(in (float sec, byte[] sig, byte rms) a, in (float sec, byte[] sig, byte rms) b, byte[]? mask, double maxDiff)
    {
        long diff = 0;
        int active = 0;
        for (int i = 0; i < SigSize; i++)
        {
            // Blocks with mask value 0 are skipped, and the average is taken over the active
            // blocks only.
            if (mask != null && mask[i] == 0) continue;
            diff += Math.Abs(a.sig[i] - b.sig[i]);
            active++;
        }
        // An all-zero mask leaves no blocks to compare, and that never counts as a match.
        if (active == 0) return false;
        if ((double)diff / active > maxDiff) return false;
        // With a mask the audio loudness byte is not compared, so only the picture has to agree.
        if (mask != null) return true;
        return Math.Abs(a.rms - b.rms) <= MaxAudioRmsDiff;
    }

    /// <summary>
    /// Dopasowuje znany fragment czołówki rodzeństwa do sekwencji cur: szuka najlepszego
    /// przesunięcia, następnie ekstrapoluje ciągłość w obie strony: start w tył, koniec w przód.
    /// </summary>
    private (double Start, double End)? MatchKnownIntro(
        (float sec, byte[] sig, byte rms)[] cur, FpData sib,
        double sibIntroStart, double sibIntroEnd)
    {
        var sibSamples = sib.Samples;
        byte[]? mask = sib.Mask;
        double maxDiff = MaxDiffFor(sib);
        double step = SampleIntervalMs / 1000.0;
        int from = 0;
        if (sibIntroStart > 0)
        {
            for (int i = 0; i < sibSamples.Length; i++)
                if (sibSamples[i].sec >= sibIntroStart) { from = i; break; }
        }
        int to = -1;
        for (int i = 0; i < sibSamples.Length; i++)
        {
            if (sibSamples[i].sec > sibIntroEnd) break;
            to = i;
        }
        if (to - from + 1 < MinRunSamples) return null;

        // Znajdź najlepsze przesunięcie shift (indeks w cur = i - shift)
        int minShift = from - cur.Length + 1;
        int maxShift = to;
        int bestShift = 0;
        double bestFrac = 0;
        int bestInOverlap = 0;

        for (int shift = minShift; shift <= maxShift; shift++)
        {
            int lo = Math.Max(from, shift);
            int hi = Math.Min(to, shift + cur.Length - 1);
            int overlap = hi - lo + 1;
            // Alignments with fewer than MinRunSamples overlapping samples are skipped, because a
            // few accidental matches would give a high fraction.
            if (overlap < MinRunSamples) continue;

            int good = 0;
            for (int i = lo; i <= hi; i++)
                if (SimilarMask(cur[i - shift], sibSamples[i], mask, maxDiff)) good++;

            double frac = (double)good / overlap;
            if (frac > bestFrac)
            {
                bestFrac = frac;
                bestShift = shift;
                bestInOverlap = overlap;
            }
        }

        // At least 55% of the overlap must match.
        if (bestInOverlap == 0 || bestFrac < KnownIntroMinMatchFrac) return null;
        // The overlap must cover half the known range or KnownIntroExtSamples, whichever is
        // smaller, so a range only partly seen in cur is not accepted too early.
        if (bestInOverlap < Math.Min((to - from + 1) / 2, KnownIntroExtSamples)) return null;

        // These are the cur indices of the known range's ends; they can fall below 0 or past cur
        // when the intro lies partly outside the samples collected so far.
        int overlapIdx = from - bestShift;
        int overlapEnd = to - bestShift;

        // Ekstrapolacja w tył: sprawdź czy próbki sprzed overlapu pasują do animacji rodzeństwa
        int extStart = overlapIdx;
        int missR = 0, matchesR = 0, totalR = 0;
        // The backward search stops at the start of cur or of the sibling and goes at most
        // KnownIntroExtSamples (about 20 s) past the overlap.
        for (int i = overlapIdx - 1; i >= 0 && i + bestShift >= 0 && overlapIdx - i <= KnownIntroExtSamples; i--)
        {
            if (SimilarMask(cur[i], sibSamples[i + bestShift], mask, maxDiff))
            {
                extStart = i;
                missR = 0;
                matchesR++;
            }
            else
            {
                missR++;
                totalR++;
                // Stop after more than DivergeSamples misses in a row, or once 12 samples were
                // checked and misses outnumber matches.
                if (missR > DivergeSamples || (matchesR + totalR >= 12 && totalR > matchesR)) break;
            }
        }

        // Ekstrapolacja w przód
        int extEnd = overlapEnd;
        int missF = 0, matchesF = 0, totalF = 0;
        for (int i = overlapEnd + 1; i < cur.Length && i + bestShift < sibSamples.Length && i - overlapEnd <= KnownIntroExtSamples; i++)
        {
            if (SimilarMask(cur[i], sibSamples[i + bestShift], mask, maxDiff))
            {
                extEnd = i;
                missF = 0;
                matchesF++;
            }
            else
            {
                missF++;
                totalF++;
                if (missF > DivergeSamples || (matchesF + totalF >= 12 && totalF > matchesF)) break;
            }
        }

        // Indices outside cur are turned into seconds by stepping from the first or last sample at
        // SampleIntervalMs, and the start is never below 0.
        double startSec = extStart >= 0
            ? cur[extStart].sec
            : Math.Max(0, cur[0].sec + extStart * step);
        double endSec = extEnd < cur.Length
            ? cur[extEnd].sec + step
            : cur[^1].sec + (extEnd - cur.Length + 1) * step;

        // Ends before MinIntroEndSec are rejected, and so are ends more than 60 s past the scan
        // window, which come from extrapolating with a large shift.
        if (endSec < MinIntroEndSec || endSec > ScanSeconds + 60) return null;

        Console.Error.WriteLine($"[Intro] Dopasowano znany przedział (shift={bestShift}, zgodność={bestFrac:P0} z {bestInOverlap}) → {startSec:F1}–{endSec:F1}s");
        return (startSec, endSec);
    }

    private static int BucketKey(byte[] sig)
    {
        // Takes the top 2 bits of 8 spread-out blocks to build a 16-bit key, so only signatures
        // with roughly the same coarse brightness are compared in full.
        return (sig[0] >> 6) |
               ((sig[9] >> 6) << 2) |
               ((sig[18] >> 6) << 4) |
               ((sig[27] >> 6) << 6) |
               ((sig[36] >> 6) << 8) |
               ((sig[45] >> 6) << 10) |
               ((sig[54] >> 6) << 12) |
               ((sig[63] >> 6) << 14);
    }

    /// <summary>
    /// Wykrywanie czołówek na podstawie analizy rodzeństw: dopasowuje
    /// próbki każdego rodzeństwa do sekwencji referencyjnej (najdłuższe
    /// rodzeństwo), szuka na osi referencji ciągłych przedziałów, na które głosuje
    /// co najmniej połowa rodzeństwa (min. 2), a potwierdzone przedziały dopisuje
    /// do fingerprintów.
    /// </summary>
    private void AnalyzeSiblings(FpData[] sibs, (float sec, byte[] sig, byte rms)[] cur, int generation)
    {
        try
        {
            // Referencja — najdłuższe rozważane rodzeństwo (max długość = max zakres czasowy)
            int refIdx = 0;
            for (int i = 1; i < sibs.Length; i++)
                if (sibs[i].Samples.Length > sibs[refIdx].Samples.Length) refIdx = i;
            var refSib = sibs[refIdx];
            var refS = refSib.Samples;
            // ScanSeconds × 2 assumes two samples per second, the 500 ms default, so 600 s allows
            // at most 1200 reference samples.
            int refLen = Math.Min(refS.Length, (int)(ScanSeconds * 2));
            int nSib = sibs.Length - 1;
            // This needs at least one sibling beside the reference and enough reference samples
            // for a single minimum run.
            if (nSib <= 0 || refLen < MinRunSamples) return;

            int[] voteCount = new int[refLen];
            var sibRunsMap = new Dictionary<FpData, List<(int Start, int End, int Shift)>>();

            foreach (var sib in sibs)
            {
                if (ReferenceEquals(sib, refSib)) continue;

                var s = sib.Samples;
                int sLen = Math.Min(s.Length, (int)(ScanSeconds * 2));
                double maxDiff = MaxDiffFor(sib);

                // Rodzeństwo z zapisanymi przedziałami:
                // dopasuj jego przedziały do referencji i zagłosuj na osi referencji
                List<(double Start, double End)> sibKnown;
                lock (sib.Ranges) sibKnown = sib.Ranges.ToList();
                if (sibKnown.Count > 0)
                {
                    var sibRuns = new List<(int Start, int End, int Shift)>();
                    foreach (var (kStart, kEnd) in sibKnown)
                    {
                        var match = MatchKnownIntro(refS, sib, kStart, kEnd);
                        if (match == null) continue;
                        int lo = refLen, hi = 0;
                        for (int i = 0; i < refLen; i++)
                        {
                            if (refS[i].sec >= match.Value.Start && i < lo) lo = i;
                            if (refS[i].sec <= match.Value.End) hi = i;
                        }
                        if (hi <= lo) continue;

                        for (int i = lo; i <= hi; i++)
                            voteCount[i]++;

                        sibRuns.Add((lo, hi, 0));
                    }
                    sibRunsMap[sib] = sibRuns;
                    continue;
                }

                var bandHits = new Dictionary<int, List<(int I, int J)>>();
                // Bucketing needs all 8 key blocks to match in their top 2 bits, which does not
                // fit masked comparison; masked or short siblings (at most 200 samples) are
                // compared all-pairs, up to refLen × sLen calls.
                if (sib.Mask != null || sLen <= 200)
                {
                    for (int i = 0; i < refLen; i++)
                        for (int j = 0; j < sLen; j++)
                            if (SimilarMask(refS[i], s[j], sib.Mask, maxDiff))
                                AddBand(i, j, bandHits);
                }
                else
                {
                    var buckets = new Dictionary<int, List<int>>();
                    for (int j = 0; j < sLen; j++)
                    {
                        int key = BucketKey(s[j].sig);
                        if (!buckets.TryGetValue(key, out var list)) buckets[key] = list = new();
                        list.Add(j);
                    }
                    for (int i = 0; i < refLen; i++)
                    {
                        int key = BucketKey(refS[i].sig);
                        if (!buckets.TryGetValue(key, out var js)) continue;
                        foreach (int j in js)
                            if (SimilarMask(refS[i], s[j], sib.Mask, maxDiff))
                                AddBand(i, j, bandHits);
                    }
                }
                var runs = new List<(int Start, int End, int Shift)>();
                foreach (var (band, pairs) in bandHits)
                {
                    pairs.Sort((a, b) => a.I.CompareTo(b.I));
                    int st = -1, prev = -1, cnt = 0;
                    foreach (var (i, _) in pairs)
                    {
                        if (st < 0) { st = i; prev = i; cnt = 1; continue; }
                        // Hits at most 5 reference samples apart stay in one run, so short flicker
                        // in the intro does not split it.
                        if (i - prev <= 5) { prev = i; cnt++; continue; }
                        Close();
                        st = i; prev = i; cnt = 1;
                    }
                    Close();

                    void Close()
                    {
                        // A run needs MinRunSamples hits and must span at least MinIntroEndSec on
                        // the reference timeline.
                        if (st < 0 || cnt < MinRunSamples || refS[prev].sec - refS[st].sec < MinIntroEndSec) return;
                        // Mediana różnicy pozycji par w ciągu
                        var offs = pairs
                            .Where(p => p.I >= st && p.I <= prev)
                            .Select(p => p.J - p.I)
                            .OrderBy(v => v)
                            .ToList();
                        // The median j - i gives the sibling offset for the run; band << 2 is the
                        // band's lower offset bound and is used only if no pairs fall in the run.
                        runs.Add((st, prev, offs.Count > 0 ? offs[offs.Count / 2] : band << 2));
                    }
                }
                sibRunsMap[sib] = runs;
                foreach (var (s0, e0, _) in runs)
                    for (int i = s0; i <= e0; i++)
                        voteCount[i]++;
            }

            // With nSib siblings compared against the reference, at least half must vote, and
            // never fewer than 2; for 3 siblings, 3/2 = 1 is raised to 2. The reference is one of
            // the votes, as it is one of the fingerprints counted in the validation below.
            int threshold = Math.Max(2, nSib / 2);

            // Ciągle przedziały gdzie większość rodzeństwa głosuje → wspólny start i koniec czołówki
            var allIntroRuns = new List<(int Start, int End)>();
            int voteStart = -1;
            for (int i = 0; i < refLen; i++)
            {
                if (voteCount[i] + 1 >= threshold)
                {
                    if (voteStart < 0) voteStart = i;
                }
                else if (voteStart >= 0)
                {
                    // The run is voteStart..i-1, so its length is i - voteStart; like other
                    // detectors it must start within MaxRunStartSec and end after MinIntroEndSec.
                    if (i - voteStart >= MinRunSamples
                        && refS[voteStart].sec <= MaxRunStartSec && refS[i - 1].sec >= MinIntroEndSec)
                        allIntroRuns.Add((voteStart, i - 1));
                    voteStart = -1;
                }
            }
            // A run still open at the end of the reference is closed here under the same rules.
            if (voteStart >= 0 && refLen - voteStart >= MinRunSamples
                               && refS[voteStart].sec <= MaxRunStartSec && refS[refLen - 1].sec >= MinIntroEndSec)
                allIntroRuns.Add((voteStart, refLen - 1));

            if (allIntroRuns.Count == 0)
            {
                Console.Error.WriteLine("[Intro] Analiza rodzeństw: brak wspólnego ciągłego regionu — czołówki nie znaleziono");
                return;
            }

            Console.Error.WriteLine($"[Intro] Analiza rodzeństw: {allIntroRuns.Count} kandydatów w osi referencji: [{string.Join(", ", allIntroRuns.Select(r => $"{refS[r.Start].sec:F1}–{refS[r.End].sec + 0.5:F1}"))}]");

            var sibRanges = new List<(FpData Sib, double Start, double End)>();
            var curRanges = new List<(double, double)>();
            foreach (var (iStart, iEnd) in allIntroRuns)
            {
                double introStart = refS[iStart].sec;
                double introEnd = refS[iEnd].sec + 0.5;

                // Walidacja: przedział musi potwierdzić co najmniej threshold fingerprintów
                // (wliczając referencję).
                int approved = 1;
                var confirmed = new List<(FpData Sib, double Start, double End)>();
                foreach (var sib in sibs)
                {
                    if (ReferenceEquals(sib, refSib)) continue;
                    // Siblings that already had ranges voted through MatchKnownIntro and stored
                    // runs with shift 0, so only overlap of at least 10 samples is checked and
                    // nothing is written back.
                    if (sib.Ranges.Count > 0)
                    {
                        if (sibRunsMap[sib].Any(r => Math.Min(iEnd, r.End) - Math.Max(iStart, r.Start) + 1 >= 10))
                            approved++;
                        continue;
                    }
                    var sibMatch = MatchKnownIntro(sib.Samples, refSib, introStart, introEnd);
                    double validStart, validEnd;
                    if (sibMatch != null) { (validStart, validEnd) = sibMatch.Value; }
                    else
                    {
                        int overlap = 0;
                        (int Start, int End, int Shift) best = default;
                        foreach (var run in sibRunsMap[sib])
                        {
                            int o = Math.Min(iEnd, run.End) - Math.Max(iStart, run.Start) + 1;
                            if (o > overlap) { overlap = o; best = run; }
                        }
                        if (overlap < 10) continue; // brak wspólnego przykrycia
                        var s = sib.Samples;
                        // The run's median shift maps reference indices onto the sibling's
                        // samples; clamping keeps the index valid when the shifted run reaches
                        // past the sibling.
                        validStart = s[Math.Clamp(best.Start + best.Shift, 0, s.Length - 1)].sec;
                        validEnd   = s[Math.Clamp(best.End   + best.Shift, 0, s.Length - 1)].sec + 0.5;
                    }
                    approved++;
                    confirmed.Add((sib, validStart, validEnd));
                }

                if (approved < threshold)
                {
                    Console.Error.WriteLine($"[Intro] Analiza: przedział {introStart:F1}–{introEnd:F1}s odrzucony — potwierdzony tylko w {approved}/{sibs.Length} fingerprintach");
                    continue;
                }

                // Only a range that enough fingerprints confirmed is written to the siblings that
                // confirmed it and to the reference.
                foreach (var (sib, validStart, validEnd) in confirmed)
                {
                    sibRanges.Add((sib, validStart, validEnd));
                    WriteBackRanges(sib, (validStart, validEnd));
                }
                sibRanges.Add((refSib, introStart, introEnd));
                WriteBackRanges(refSib, (introStart, introEnd));

                // Ekstrapolacja tego przedziału na bieżący odcinek
                var curMatch = MatchKnownIntro(cur, refSib, introStart, introEnd);
                if (curMatch != null) curRanges.Add(curMatch.Value);
            }

            // The results are only published here, and only while the episode that started the
            // analysis is still open; DrainPendingRanges applies them on the decoder thread, because
            // this method runs on a worker.
            lock (_siblings)
            {
                if (generation != _generation) return;
                _pendingSibRanges = sibRanges;
                if (curRanges.Count > 0) _pendingCurRanges = curRanges;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[Intro] Błąd analizy rodzeństw: " + ex.Message);
        }
    }

    /// <summary>Dopisuje przedział do pliku fingerprintu rodzeństwa, scalając bliskie przedziały.</summary>
    private static void WriteBackRanges(FpData sib, (double, double) range)
    {
        if (sib.Path == null) return;
        try
        {
            // The file is read again instead of using sib, so ranges written by other callers are
            // kept; the sample data is rewritten as it was read.
            var fp = LoadFingerprint(sib.Path);
            if (fp == null) return;
            var ranges = new List<(double, double)>(fp.Ranges) { range };
            ranges.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            // Scal przedziały oddalone o nie więcej niż 10s
            for (int i = ranges.Count - 1; i > 0; i--)
            {
                // Ranges are merged when the next one starts within MinIntroEndSec (10 s) of the
                // end of the previous one.
                if (ranges[i].Item1 <= ranges[i - 1].Item2 + MinIntroEndSec)
                {
                    ranges[i - 1] = (Math.Min(ranges[i - 1].Item1, ranges[i].Item1),
                                     Math.Max(ranges[i - 1].Item2, ranges[i].Item2));
                    ranges.RemoveAt(i);
                }
            }
            using var fs = new FileStream(sib.Path, FileMode.Create, FileAccess.Write);
            using var w = new BinaryWriter(fs);
            WriteFingerprint(w, fp.Samples.ToList(), ranges, fp.Mask);
            Console.Error.WriteLine($"[Intro] Zapisano przedział {range.Item1:F1}–{range.Item2:F1}s do {Path.GetFileName(sib.Path)}");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[Intro] Błąd zapisu przedziału do " + sib.Path + ": " + ex.Message);
        }
    }

    private static void AddBand(int i, int j, Dictionary<int, List<(int I, int J)>> bandHits)
    {
        // Pairs are grouped by (j - i) / 4, using an arithmetic shift, so offsets 0..3 fall in
        // band 0 and -1..-4 in band -1; a run may drift by a few samples without leaving its band.
        int band = (j - i) >> 2;
        if (!bandHits.TryGetValue(band, out var list)) bandHits[band] = list = new();
        list.Add((i, j));
    }

    /// <summary>
    /// 64-bajtowa sygnatura klatki: średnia jasność Y z każdego z 8×8 bloków.
    /// </summary>
    private static unsafe byte[] ComputeSignature(nint yPlane, int width, int height, int yStride)
    {
        var sig = new byte[SigSize];
        // The frame is split into 8×8 equal blocks, and edge pixels past 8 × (width/8) are
        // ignored; frames narrower or shorter than 8 pixels give an all-zero signature.
        int bw = width / 8, bh = height / 8;
        if (bw <= 0 || bh <= 0) return sig;

        var p = (byte*)yPlane;
        for (int by = 0; by < 8; by++)
        {
            for (int bx = 0; bx < 8; bx++)
            {
                long sum = 0;
                int cnt = 0;
                int yy0 = by * bh;
                int xx0 = bx * bw;
                // Co 8 wiersza co 8 pikseli: wystarczająco
                // dokładne uśrednienie a zdecydowanie tańsze niż pełne sumowanie.
                for (int y = yy0; y < yy0 + bh; y += 8)
                {
                    // A long multiply keeps large y × stride products from overflowing int.
                    var row = p + (long)y * yStride;
                    for (int x = xx0; x < xx0 + bw; x += 8)
                    {
                        sum += row[x];
                        cnt++;
                    }
                }
                // Every block has at least one sample, because bw and bh are at least 1 and the
                // loops start at the block's corner.
                sig[by * 8 + bx] = cnt > 0 ? (byte)(sum / cnt) : (byte)0;
            }
        }
        return sig;
    }

    private void SaveFingerprint()
    {
        // Only after a context is set and MinSeqForSave samples exist; _saved prevents a second
        // write until the ranges change or the sequence restarts.
        if (_saved || _seriesDir == null || _episodeKey == null || _seq.Count < MinSeqForSave) return;
        string rangeDesc = IntroRanges.Count > 0
            ? ", czołówki: " + string.Join(", ", IntroRanges.Select(r => $"{r.Start:F1}–{r.End:F1}s"))
            : "";
        try
        {
            Directory.CreateDirectory(_seriesDir);
            string path = Path.Combine(_seriesDir, Sanitize(_episodeKey) + ".ifp");
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write);
            using var w = new BinaryWriter(fs);
            WriteFingerprint(w, _seq, IntroRanges);
            _saved = true;
            Console.Error.WriteLine($"[Intro] Zapisano fingerprint lokalnie: {path} ({_seq.Count} próbek{rangeDesc})");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[Intro] Błąd zapisu fingerprintu: " + ex.Message);
            // Nothing is uploaded when the local write failed.
            return;
        }

        // Jeśli serwer jest dostępny — wyślij fingerprint (fire & forget)
        if (_server is { IsConnected: true } && _seriesKey != null && _episodeKey != null)
        {
            // The payload and keys are captured before the task starts, because _seq and the keys
            // can change through Reset on this thread.
            string dataB64 = EncodeIfpBase64(_seq, IntroRanges);
            string seriesKey = _seriesKey;
            string episodeKey = _episodeKey;
            int count = _seq.Count;
            Console.Error.WriteLine($"[Intro] Wysyłanie fingerprintu na serwer — próbek: {count}, czas: {(_seq.Count > 0 ? _seq[^1].sec : 0):F1}s{rangeDesc}");
            _ = Task.Run(async () =>
            {
                try
                {
                    bool ok = await _server!.UploadIntroFingerprintAsync(seriesKey, episodeKey, dataB64);
                    Console.Error.WriteLine(ok
                        ? $"[Intro] Fingerprint wysłany na serwer OK (odc. '{episodeKey}', {count} próbek)"
                        : $"[Intro] Wysyłanie fingerprintu na serwer NIE powiodło się (odc. '{episodeKey}')");
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[Intro] Błąd wysyłania fingerprintu na serwer: " + ex.Message);
                }
            });
        }
    }

    // === Format pliku .ifp (fingerprint) ===
    // magic(4) = "IFP1"
    // seqCount(4)
    // Seq: [time(4), sig(64), rms(1)] * seqCount
    //
    // Trailer (opcjonalnie, po sekwencji):
    // trailerMagic(4) = "IEND"
    // introEnd(4) — koniec pierwszej czołówki
    // introStart(4) — początek pierwszej czołówki (starsze pliki go nie mają)
    //
    // Multi-range (opcjonalny, po trailerze):
    // rangesMagic(4) = "XRNG"
    // rangeCount(4) — liczba DODATKOWYCH segmentów (pierwszy jest w trailerze)
    // [rangeStart(4), rangeEnd(4)] * rangeCount
    //
    // Mask (opcjonalny, po poprzednich sekcjach):
    // maskMagic(4) = "MASK"
    // mask(64)
    private const int IfpMagic = 0x31504649; // "IFP1"
    private const int IfpTrailerMagic = 0x444E4549; // "IEND"
    private const int IfpRangesMagic = 0x474E5258; // "XRNG"
    private const int IfpMaskMagic = 0x4B53414D; // "MASK"
    // MaskedMatchMaxAbsDiff: średnia |Y - Y| w 64-bajtowej sygnaturze (~0-255) dla fingerprintów z maską
    private const double MaskedMatchMaxAbsDiff = 45;

    private sealed record FpData(
        (float sec, byte[] sig, byte rms)[] Samples,
        List<(double Start, double End)> Ranges,
        byte[]? Mask,
        string? Path = null)
    {
        // Pierwszy segment (trailer pliku)
        public double IntroStart => Ranges.Count > 0 ? Ranges[0].Start : 0;
        public double IntroEnd => Ranges.Count > 0 ? Ranges[0].End : 0;
    }

    private static void WriteFingerprint(BinaryWriter w,
        List<(float sec, byte[] sig, byte rms)> seq,
        IReadOnlyList<(double Start, double End)> ranges,
        byte[]? mask = null)
    {
        w.Write(IfpMagic);
        w.Write(seq.Count);
        foreach (var (sec, sig, rms) in seq)
        {
            w.Write(sec);
            w.Write(sig);
            w.Write(rms);
        }
        // The first range always goes to the IEND trailer (end before start) and only the rest go
        // to XRNG, whose count is ranges.Count - 1.
        if (ranges.Count > 0)
        {
            // Główny przedział (kompatybilność wsteczna z trailerem)
            w.Write(IfpTrailerMagic);
            w.Write((float)ranges[0].End);
            w.Write((float)ranges[0].Start);
            // Dodatkowe przedziały
            if (ranges.Count > 1)
            {
                w.Write(IfpRangesMagic);
                w.Write(ranges.Count - 1);
                for (int i = 1; i < ranges.Count; i++)
                {
                    w.Write((float)ranges[i].Start);
                    w.Write((float)ranges[i].End);
                }
            }
        }
        // A mask is written only when it has exactly SigSize bytes, which matches the length the
        // reader requires.
        if (mask != null && mask.Length == SigSize)
        {
            w.Write(IfpMaskMagic);
            w.Write(mask);
        }
    }

    /// <summary>Wczytuje fingerprint; zwraca null przy uszkodzonym/nieobsługiwanym pliku.</summary>
    private static FpData? ReadFingerprint(BinaryReader r, long remaining)
    {
        if (r.ReadInt32() != IfpMagic) return null;
        int count = r.ReadInt32();
        // The count limit bounds the sample array allocated from untrusted file or server data;
        // 10000 samples at 500 ms cover about 83 minutes.
        if (count <= 0 || count > 10000) return null;

        var samples = new (float, byte[], byte)[count];
        for (int i = 0; i < count; i++)
        {
            float t = r.ReadSingle();
            byte[] sig = r.ReadBytes(SigSize);
            byte rms = r.ReadByte();
            // ReadBytes returns fewer bytes at end of stream instead of throwing, so a short
            // signature means a truncated file and the whole fingerprint is rejected.
            if (sig.Length != SigSize) return null;
            samples[i] = (t, sig, rms);
        }

        // Opcjonalne sekcje po sekwencji
        var ranges = new List<(double, double)>();
        byte[]? mask = null;
        // Each sample takes 4 bytes of time, 64 of signature and 1 of rms, so 69 bytes; with the
        // 8-byte header, 100 samples end at byte 6908, and optional sections are read only from
        // there.
        long processed = 8L + count * 69L;
        while (remaining - processed >= 4)
        {
            int sectionMagic = r.ReadInt32();
            processed += 4;
            if (sectionMagic == IfpTrailerMagic && remaining - processed >= 4)
            {
                double end = r.ReadSingle();
                processed += 4;
                double start = 0;
                if (remaining - processed >= 4)
                {
                    int startBits = r.ReadInt32();
                    processed += 4;
                    // Starszy trailer bez początku — następne 4 bajty to już kolejna sekcja
                    if (startBits == IfpRangesMagic || startBits == IfpMaskMagic)
                    {
                        // The count and the stream position have to move back together, otherwise
                        // later length checks against remaining would be off by 4.
                        processed -= 4;
                        r.BaseStream.Position -= 4;
                    }
                    else start = BitConverter.Int32BitsToSingle(startBits);
                }
                ranges.Add((start, end));
            }
            else if (sectionMagic == IfpRangesMagic && remaining - processed >= 4)
            {
                int rangeCount = r.ReadInt32();
                processed += 4;
                // Each range needs 8 bytes; a declared count larger than the remaining data stops
                // early instead of reading past the end.
                for (int ri = 0; ri < rangeCount && remaining - processed >= 8; ri++)
                {
                    double rStart = r.ReadSingle();
                    double rEnd = r.ReadSingle();
                    processed += 8;
                    ranges.Add((rStart, rEnd));
                }
            }
            else if (sectionMagic == IfpMaskMagic && remaining - processed >= SigSize)
            {
                byte[] loadedMask = r.ReadBytes(SigSize);
                processed += SigSize;
                if (loadedMask.Length == SigSize) mask = loadedMask;
            }
            else break; // nieznana sekcja — zakończ bez błędów
        }
        // The trailer range and the extra ranges are read in file order; sorting makes Ranges[0],
        // and so IntroStart/IntroEnd, the earliest range.
        ranges.Sort((a, b) => a.Item1.CompareTo(b.Item1));

        return new FpData(samples, ranges, mask);
    }

    private static FpData? LoadFingerprint(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
            using var r = new BinaryReader(fs);
            var fp = ReadFingerprint(r, fs.Length);
            return fp is null ? null : fp with { Path = path };
        }
        catch { return null; }
    }

    // Odczytaj fingerprint zapisany na serwerze (base64 z pliku .ifp)
    private static FpData? DecodeIfpBase64(string dataB64)
    {
        try
        {
            byte[] bytes = Convert.FromBase64String(dataB64);
            using var ms = new MemoryStream(bytes);
            using var r = new BinaryReader(ms);
            return ReadFingerprint(r, ms.Length);
        }
        catch { return null; }
    }

    private static string EncodeIfpBase64(List<(float sec, byte[] sig, byte rms)> seq,
        IReadOnlyList<(double Start, double End)>? ranges = null, byte[]? mask = null)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        WriteFingerprint(w, seq, ranges ?? Array.Empty<(double, double)>(), mask);
        return Convert.ToBase64String(ms.ToArray());
    }

    private static string Sanitize(string key)
    {
        // Every character that is not a letter or digit becomes '-', so different keys can end up
        // with the same readable part.
        var safe = new string(key.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        // Hash klucza odróżnia klucze, które po zamianie znaków dałyby tę samą nazwę pliku
        uint hash = 2166136261;
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(key))
            hash = (hash ^ b) * 16777619;
        // The readable part is cut to 48 characters before the dashes are trimmed, then the
        // 8-hex-digit hash is appended, so the name stays short and keys that collapse to the same
        // text still differ.
        return safe[..Math.Min(safe.Length, 48)].Trim('-') + "-" + hash.ToString("x8");
    }

    public void Dispose()
    {
        lock (_siblings) SaveFingerprint();
        _filmIntro.Dispose();
    }
}
