using Xunit;

namespace PrivoTra.Tests.Services;

public class UpdateCheckerTests
{
    [Fact]
    public async Task Unreachable_vendor_server_reports_a_failed_check()
    {
        var result = await UpdateChecker.CheckForUpdatesAsync();

        Assert.Equal((UpdateChecker.UpdateCheckStatus.Failed, null), (result.Status, result.VersionInfo));
    }
}
