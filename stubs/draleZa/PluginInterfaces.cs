// Stand-in of the host player's plugin API (the player itself can't be had): only the
// interfaces and members that the four plugins implement and that the stand-in player calls.
namespace draleZa;

public interface IUIEffectPlugin
{
    string Name { get; }
    string Description { get; }
    void Render(SDLRenderer renderer, int mouseX, int mouseY);
}

public interface IVideoFilterPlugin
{
    void FilterFrame(nint yPlane, nint uPlane, nint vPlane, int width, int height, int yStride, int uvStride);
}

public interface ISubtitlePlugin
{
    bool HideSubtitles { get; }
}

public interface IConfigurablePlugin
{
    IReadOnlyList<PluginOptionSpec> GetOptions();
    string? GetOption(string key);
    bool SetOption(string key, string value);
}

public sealed class PluginOptionSpec
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public string Description { get; init; } = "";
    public string[] Choices { get; init; } = [];
    public string Default { get; init; } = "";
}

public interface IVisualizationPlugin
{
    string Name { get; }
    string Description { get; }
    void ProcessAudio(ReadOnlySpan<byte> pcm16, int sampleRate, int channels);
    void Render(IntPtr renderer, int width, int height);
}

public interface IIntroSkipPlugin
{
    string Name { get; }
    string Description { get; }
    bool Enabled { get; set; }
    double ScanSeconds { get; set; }
    double IntroEndSeconds { get; }
    IReadOnlyList<double> IntroEnds { get; }
    IReadOnlyList<(double start, double end)> IntroRanges { get; }
    void SetSeriesContext(string seriesKey, string episodeKey);
    void OnTrackOpened(double duration);
    bool ProcessFrame(nint yPlane, int width, int height, int yStride, double clock, double duration);
    void SkipFrame();
    void SetServerClient(MediaServerClient client);
    void ProcessAudio(ReadOnlySpan<byte> buffer, int sampleRate, int channels);
}
