/*
 * Checks that MachineFingerprint.MatchScore subtracts a weight from 100 for each hardware
 * identifier that differs, and that IsMatch accepts the result only above a threshold.
 */
using Xunit;

namespace PrivoTra.Tests.Licensing;

public class MachineFingerprintTests
{
    private static MachineFingerprint Saved() => new()
    {
        SystemUuid = "4C4C4544-0042-3510-8054-B4C04F4A4B32",
        BoardSerial = "/7XK4JK2/CN1296",
        CpuId = "BFEBFBFF000906EA",
        BiosSerial = "7XK4JK2",
        DiskSerial = "S4EWNX0N123456"
    };

    [Theory]
    [InlineData("DiskSerial", 90, true)]    // new disk: still the same machine
    [InlineData("BoardSerial", 70, false)]  // new mainboard: another machine
    [InlineData("Empty", 100, true)]        // an identifier neither side knows counts for nothing
    public void Changed_hardware_lowers_the_match_score_by_its_weight(string change, int expectedScore, bool expectedMatch)
    {
        var saved = Saved();
        var current = Saved();
        switch (change)
        {
            case "DiskSerial": current.DiskSerial = "WD-OTHER"; break;
            case "BoardSerial": current.BoardSerial = "OTHER"; break;
            // Blanking the CPU identifier on both sides leaves the score at 100.
            case "Empty": saved.CpuId = current.CpuId = ""; break;
        }

        Assert.Equal(expectedScore, current.MatchScore(saved));
        Assert.Equal(expectedMatch, current.IsMatch(saved));
    }
}
