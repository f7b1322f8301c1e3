// Stand-in of the host player's folders and settings store: one JSON file in the user's
// config folder; a missing file loads as empty settings.
using System.Text.Json;

namespace draleZa;

public static class AppPaths
{
    public static string BaseDir => AppContext.BaseDirectory;
}

public sealed class AppSettings
{
    public Dictionary<string, Dictionary<string, string>> PluginSettings { get; set; } = new();
}

public static class AppSettingsManager
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "draleZa", "settings.json");

    public static AppSettings Load()
    {
        if (!File.Exists(FilePath)) return new AppSettings();
        return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
    }

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
