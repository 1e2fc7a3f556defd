/*
 * Reads and writes a settings JSON file, passing the text through a protector on both paths; with
 * no protector given, the text is stored as is. Every load runs the text through SettingsMigrator
 * and writes the migrated result back when it changed. The constructor creates the app data folder
 * if it is absent.
 */
using System.IO;
using PrivoTra.Core.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrivoTra.Core.Services;

public sealed class JsonSettingsStore : ISettingsStore
{
    private readonly string _appDataFolderPath;
    private readonly string _settingsFilePath;
    private readonly string _defaultOutputPath;
    private readonly string? _oldDefaultOutputPath;
    private readonly ISettingsProtector _protector;

    public JsonSettingsStore(
        string appDataFolderPath,
        string settingsFilePath,
        string defaultOutputPath,
        ISettingsProtector? protector = null,
        string? oldDefaultOutputPath = null)
    {
        _appDataFolderPath = appDataFolderPath;
        _settingsFilePath = settingsFilePath;
        _defaultOutputPath = defaultOutputPath;
        _oldDefaultOutputPath = oldDefaultOutputPath;
        _protector = protector ?? new PlaintextSettingsProtector();
        if (!Directory.Exists(_appDataFolderPath))
        {
            Directory.CreateDirectory(_appDataFolderPath);
        }
    }

    public string SettingsFilePath => _settingsFilePath;

    public JObject Load()
    {
        string raw = string.Empty;
        // I/O errors propagate to the caller, but any other read failure, such as denied access,
        // is treated as an empty file.
        try { if (File.Exists(_settingsFilePath)) raw = File.ReadAllText(_settingsFilePath); }
        catch (IOException) { throw; }
        catch { raw = string.Empty; }

        string json;
        // Content the protector cannot decode is used as plain JSON.
        try { json = _protector.Unprotect(raw); }
        catch { json = raw; }

        var migration = SettingsMigrator.Migrate(
            json, _defaultOutputPath, _oldDefaultOutputPath);

        if (migration.Changed)
        {
            // A failed write-back is ignored; the migrated settings are still returned, and the
            // migration runs again on the next load.
            try
            {
                var protectedJson = _protector.Protect(migration.Json);
                File.WriteAllText(_settingsFilePath, protectedJson);
            }
            catch { }
        }

        // The migrator returns unparseable input unchanged, so this falls back to empty settings.
        try { return JObject.Parse(migration.Json); }
        catch { return new JObject(); }
    }

    public void Save(JObject root)
    {
        string json;
        try { json = root.ToString(Formatting.Indented); }
        catch { json = "{}"; }

        // Unlike Load, write failures here reach the caller.
        var protectedJson = _protector.Protect(json);
        File.WriteAllText(_settingsFilePath, protectedJson);
    }
}

public sealed class PlaintextSettingsProtector : ISettingsProtector
{
    public string Protect(string plainJson) => plainJson;
    public string Unprotect(string protectedContent) => protectedContent;
}
