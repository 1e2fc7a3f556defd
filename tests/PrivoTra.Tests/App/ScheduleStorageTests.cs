/*
 * Round-trips ScheduleStorage through Schedules.json in the temporary application-data folder, and
 * checks that a corrupt or unwritable file is reported through LastError or the out error instead
 * of an exception.
 */
using PrivoTra.Data;
using Xunit;

namespace PrivoTra.Tests.App;

[Collection(AppDataCollection.Name)]
public sealed class ScheduleStorageTests : IDisposable
{
    private readonly string _file;

    /// <summary>
    /// Calling Dispose first clears anything an earlier test left at the path.
    /// </summary>
    public ScheduleStorageTests(TemporaryAppData appData)
    {
        _file = Path.Combine(appData.Root, "PrivoTraUltimate", "Schedules.json");
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        Dispose();
    }

    public void Dispose()
    {
        // The second test puts a folder where the file belongs, so both kinds are removed.
        if (Directory.Exists(_file)) Directory.Delete(_file);
        File.Delete(_file);
    }

    [Fact]
    public void Schedules_saved_by_one_instance_are_loaded_after_a_restart()
    {
        var task = new ScheduledTask
        {
            TaskName = "Radio", StartTime = new DateTime(2030, 5, 6, 7, 8, 0), DurationMinutes = 95,
            Enabled = false, Status = "Done"
        };

        Assert.True(new ScheduleStorage().TrySave(new List<ScheduledTask> { task }, out var error));
        Assert.Null(error);

        // A fresh instance reads back every saved field, including the disabled flag and the
        // status.
        var storage = new ScheduleStorage();
        var loaded = Assert.Single(storage.Load());
        Assert.Equal((task.Id, "Radio", task.StartTime, 95, false, "Done"),
            (loaded.Id, loaded.TaskName, loaded.StartTime, loaded.DurationMinutes, loaded.Enabled, loaded.Status));
        Assert.Null(storage.LastError);
        Assert.True(File.Exists(_file));
    }

    [Fact]
    public void Unreadable_or_unwritable_schedule_file_is_reported_not_thrown()
    {
        File.WriteAllText(_file, "{ not json");
        var storage = new ScheduleStorage();

        Assert.Empty(storage.Load());
        Assert.NotNull(storage.LastError);

        File.Delete(_file);
        // A folder at the file path makes the save fail.
        Directory.CreateDirectory(_file);
        Assert.False(storage.TrySave(new List<ScheduledTask> { new() }, out var error));
        Assert.NotNull(error);
        Assert.Equal(error, storage.LastError);
    }
}
