/*
 * Loads and saves the application configuration as indented JSON, either at the given path made
 * absolute or at PririFen/config.json under the local application data folder. Load fills in
 * whatever a fresh or partial configuration lacks: default import masks when no file exists, a
 * device UUID when none is set, and the bundled tool defaults from BundledToolPaths.ApplyDefaults.
 * It writes the file back through Save only when one of these steps changed something.
 */
using System.Text.Json;
using PririFen.Config;

namespace PririFen.Services;

public class ConfigService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public ConfigService(string? configPath = null)
    {
        ConfigPath = string.IsNullOrWhiteSpace(configPath)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PririFen", "config.json")
            : Path.GetFullPath(configPath);
    }

    public string ConfigPath { get; }

    public AppConfig Load()
    {
        AppConfig config;
        bool changed = false;
        if (File.Exists(ConfigPath))
        {
            // A file holding the JSON literal null gives a plain AppConfig here, which gets no
            // default import masks, unlike a missing file.
            config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath), JsonOptions) ?? new AppConfig();
        }
        else
        {
            config = new AppConfig { ImportMasks = CreateDefaultImportMasks() };
            changed = true;
        }

        if (string.IsNullOrWhiteSpace(config.Dlna.DeviceUuid))
        {
            config.Dlna.DeviceUuid = Guid.NewGuid().ToString();
            changed = true;
        }

        // The |= keeps an earlier true, and ApplyDefaults runs on every load, including when
        // nothing else changed.
        changed |= BundledToolPaths.ApplyDefaults(config);
        if (changed)
        {
            Save(config);
        }

        return config;
    }

    public void Save(AppConfig config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config, JsonOptions));
    }

    public static List<ImportMask> CreateDefaultImportMasks()
    {
        return
        [
            new ImportMask { Pattern = "{Title} ({Year}) - {Actors}" },
            new ImportMask { Pattern = "{Title} - {OriginalTitle} ({Year})*" },
            new ImportMask { Pattern = "{Title} ({Year})*" },
            new ImportMask { Pattern = "{Title}.{Year}.{Quality}*" }
        ];
    }
}
