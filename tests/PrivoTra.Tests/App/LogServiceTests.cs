using PrivoTra.Services;
using Xunit;

namespace PrivoTra.Tests.App;

[Collection(AppDataCollection.Name)]
public sealed class LogServiceTests
{
    [Fact]
    public void Messages_are_appended_to_the_daily_log_file_the_adapter_reports()
    {
        var adapter = new LogServiceAdapter();
        var marker = Guid.NewGuid().ToString("N");

        LogService.Info($"first {marker}");
        LogService.Error($"second {marker}", new InvalidOperationException($"boom {marker}"));
        adapter.Warning($"third {marker}");
        adapter.Debug($"dropped {marker}");

        var file = Path.Combine(LogService.LogDirectory, $"log_{DateTime.Now:yyyy-MM-dd}.txt");
        Assert.Equal(file, adapter.GetLogFilePath());
        var lines = File.ReadAllLines(file).Where(l => l.Contains(marker)).ToArray();
        Assert.Equal(4, lines.Length);
        Assert.EndsWith($"[INFO] first {marker}", lines[0]);
        Assert.EndsWith($"[ERROR] second {marker}", lines[1]);
        Assert.Contains($"InvalidOperationException: boom {marker}", lines[2]);
        Assert.EndsWith($"[WARNING] third {marker}", lines[3]);
    }
}
