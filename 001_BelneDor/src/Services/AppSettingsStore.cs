/*
 * Keeps user preferences in one JSON file under the product data directory. Load never throws: a
 * missing file, a file over 32 KiB, a read or parse failure, or a JSON null all give a fresh
 * AppSettings with its default values. Save writes a sibling ".new" file first and then moves it
 * over the target.
 */
using System.IO;
using System.Text.Json;

namespace BelneDor.Services;

public sealed class AppSettings
{
    public bool SidebarCollapsed { get; set; }
    public bool ReduceMotion { get; set; }
    public string Language { get; set; } = "fa-IR";
    public string Theme { get; set; } = "Dark";
    public bool MemoryCareEnabled { get; set; }
    public bool GameOverlayEnabled { get; set; } = true;
    public int MemoryCarePressureThreshold { get; set; } = 80;
    public int MemoryCareIntervalMinutes { get; set; } = 5;
    public int OnboardingVersion { get; set; }
    public string DayZPlayerName { get; set; } = string.Empty;
    public List<string> LibraryGameSlugs { get; set; } = [];
}

public sealed class AppSettingsStore
{
    private readonly string _path;

    public AppSettingsStore()
        : this(Path.Combine(ProductPaths.DataDirectory, "settings.json")) {}

    internal AppSettingsStore(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A settings file path is required.", nameof(path));
        }

        // Resolving the path once, at construction, fixes it against the working directory of that
        // moment, so later changes to the working directory do not move the file.
        _path = Path.GetFullPath(path);
    }

    public AppSettings Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return new AppSettings();
            }

            var bytes = File.ReadAllBytes(_path);
            // 32 * 1024 = 32768 bytes; a larger file gets defaults and is never parsed.
            if (bytes.Length > 32 * 1024)
            {
                return new AppSettings();
            }

            // Properties absent from the JSON keep their initializer values, e.g. a file holding
            // only Theme still loads with Language "fa-IR" and an interval of 5.
            return JsonSerializer.Deserialize<AppSettings>(bytes) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        var dir = Path.GetDirectoryName(_path);
        if (string.IsNullOrWhiteSpace(dir))
        {
            throw new InvalidOperationException("The settings file has no parent directory.");
        }

        Directory.CreateDirectory(dir);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(settings);
        var tmp = _path + ".new";
        // Replacing the old file in one move means settings.json is never written to in place.
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, _path, overwrite: true);
        Array.Clear(bytes);
    }
}
