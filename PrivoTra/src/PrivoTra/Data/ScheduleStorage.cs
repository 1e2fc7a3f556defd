/*
 * Reads and writes the whole schedule list as one indented JSON file in a PrivoTra folder under
 * the user's roaming application data, which the constructor creates. Load and TrySave never
 * throw. On failure they log, store the exception message in LastError, and return an empty list
 * or false. Save is TrySave with the error dropped, so its callers must read LastError to learn of
 * a failure.
 */
using System.Text.Json;

namespace PrivoTra.Data;

public class ScheduleStorage
{
    private readonly string _filePath;
    private string? _lastError;
    public string? LastError => _lastError;
    private readonly object _lock = new();

    public ScheduleStorage()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var dir = Path.Combine(appData, "PrivoTraUltimate");
        Directory.CreateDirectory(dir);
        _filePath = Path.Combine(dir, "Schedules.json");
    }

    public List<ScheduledTask> Load()
    {
        try
        {
            _lastError = null;
            // A missing file, or a file holding the JSON literal null, yields an empty list rather
            // than null.
            if (!File.Exists(_filePath)) return new List<ScheduledTask>();
            var json = File.ReadAllText(_filePath);
            return JsonSerializer.Deserialize<List<ScheduledTask>>(json) ?? new List<ScheduledTask>();
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            LogService.Error($"[Scheduler] Failed to load schedules from '{_filePath}'", ex);
            return new List<ScheduledTask>();
        }
    }

    public bool TrySave(List<ScheduledTask> tasks, out string? error)
    {
        lock (_lock)
        {
            try
            {
                _lastError = null;
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(tasks, options);
                // Replaces the file with the full list on every save.
                File.WriteAllText(_filePath, json);
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _lastError = error;
                LogService.Error($"[Scheduler] Failed to save schedules to '{_filePath}'", ex);
                return false;
            }
        }
    }

    public void Save(List<ScheduledTask> tasks)
    {
        TrySave(tasks, out _);
    }
}
