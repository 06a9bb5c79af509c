using System.Text.Json;

namespace ZenveFen;

/// <summary>The user's settings, in settings.json in the ZenveFen application-data folder.</summary>
public sealed class AppSettings
{
    public static readonly string[] Layouts = { "Smart", "Flow", "Apex" };

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenveFen", "settings.json");

    /// <summary>"Smart", "Flow" or "Apex".</summary>
    public string KeyboardLayout { get; set; } = "Smart";

    /// <summary>Output: false types Telugu7 legacy glyphs, true Telugu Unicode.</summary>
    public bool UnicodeOutput { get; set; }

    public static AppSettings Load()
    {
        AppSettings settings;
        try
        {
            settings = File.Exists(FilePath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new() : new();
        }
        catch
        {
            settings = new AppSettings();
        }

        if (!Layouts.Contains(settings.KeyboardLayout))
        {
            // An older layout's name: migrate to the Smart layout.
            settings.KeyboardLayout = "Smart";
            settings.Save();
        }
        return settings;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
        }
    }
}
