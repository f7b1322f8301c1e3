// Stand-in of the media library server and its client: the shared intro fingerprints are kept
// in a folder (the player's --server DIR), one file per series and episode.
namespace draleZa;

public sealed class MediaServerClient
{
    private readonly string _dir;

    public MediaServerClient(string dir) => _dir = dir;

    public bool IsConnected => Directory.Exists(_dir);

    public async Task<bool> UploadIntroFingerprintAsync(string seriesKey, string episodeKey, string dataB64)
    {
        string seriesDir = Path.Combine(_dir, Uri.EscapeDataString(seriesKey));
        Directory.CreateDirectory(seriesDir);
        await File.WriteAllTextAsync(Path.Combine(seriesDir, Uri.EscapeDataString(episodeKey)), dataB64);
        return true;
    }

    public async Task<List<(string episodeKey, string dataB64, long size, DateTime storedAt)>> GetIntroFingerprintsAsync(string seriesKey)
    {
        var result = new List<(string, string, long, DateTime)>();
        string seriesDir = Path.Combine(_dir, Uri.EscapeDataString(seriesKey));
        if (!Directory.Exists(seriesDir)) return result;
        foreach (string f in Directory.GetFiles(seriesDir))
        {
            var info = new FileInfo(f);
            result.Add((Uri.UnescapeDataString(info.Name), await File.ReadAllTextAsync(f), info.Length, info.LastWriteTimeUtc));
        }
        return result;
    }
}
