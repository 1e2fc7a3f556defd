/*
 * Derives this machine's identity from five WMI hardware values, which are read once per process
 * and shared by every caller. GetMachineId joins the values with "|" in a fixed order and hashes
 * the result with SHA-256 into lowercase hex. MachineFingerprint carries the raw values,
 * round-trips them through JSON and scores how far two fingerprints agree. A failed or empty WMI
 * query yields an empty string instead of an exception, so only GetMachineId throws, and only when
 * all five values are empty.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace PrivoTra;

/// <summary>
/// This machine's identity, read once per run from its hardware through WMI.
/// </summary>
public static class MachineInfo
{
    /// <summary>
    /// In its default mode Lazy runs ReadFingerprint once even when the first calls race, so WMI is
    /// queried once per process and later changes to the hardware are not seen until restart.
    /// </summary>
    private static readonly Lazy<MachineFingerprint> Current = new(ReadFingerprint);

    /// <summary>
    /// Stable machine id: SHA-256 (hex) over the hardware identifiers.
    /// </summary>
    public static string GetMachineId()
    {
        var fingerprint = GetFingerprint();
        // The field order and the separator are part of the id, so changing either changes every
        // machine's id. Empty values keep their slot: with no disk serial the seed is
        // "uuid|board|cpu|bios|".
        var seed = string.Join("|", fingerprint.SystemUuid, fingerprint.BoardSerial,
            fingerprint.CpuId, fingerprint.BiosSerial, fingerprint.DiskSerial);
        // Stripping the separators leaves nothing only when all five values are empty. Hashing
        // "||||" instead would give every such machine the same id.
        if (seed.Replace("|", string.Empty).Length == 0)
            throw new InvalidOperationException("No hardware identifier could be read.");

        // Convert.ToHexString returns uppercase, so the result is lowercased: 64 hex characters
        // for the 32-byte digest.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed))).ToLowerInvariant();
    }

    public static MachineFingerprint GetFingerprint() => Current.Value;

    private static MachineFingerprint ReadFingerprint() => new()
    {
        SystemUuid = Query("Win32_ComputerSystemProduct", "UUID"),
        BoardSerial = Query("Win32_BaseBoard", "SerialNumber"),
        CpuId = Query("Win32_Processor", "ProcessorId"),
        BiosSerial = Query("Win32_BIOS", "SerialNumber"),
        DiskSerial = Query("Win32_DiskDrive WHERE Index = 0", "SerialNumber")
    };

    /// <summary>
    /// Returns the first non-empty, trimmed value among the query's results, or an empty string
    /// when there is none or the query fails.
    /// </summary>
    private static string Query(string wmiClass, string property)
    {
        try
        {
            // wmiClass is spliced in after FROM, so it may carry a WHERE clause, as the disk query
            // does to pick drive index 0.
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            foreach (ManagementBaseObject item in searcher.Get())
            {
                // Each result object is disposed, including the one whose value is returned.
                using (item)
                {
                    var value = item[property]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(value))
                        return value;
                }
            }
        }
        catch (Exception ex)
        {
            // The failure is logged and the method falls through to the empty string, so one bad
            // query leaves only that slot empty.
            LogService.Warning($"[MachineInfo] WMI query {wmiClass}.{property} failed", ex);
        }
        return string.Empty;
    }
}

/// <summary>
/// The hardware identifiers of one machine; compared to tell whether an activation still sits on the same machine.
/// </summary>
public sealed class MachineFingerprint
{
    public string SystemUuid { get; set; } = string.Empty;
    public string BoardSerial { get; set; } = string.Empty;
    public string CpuId { get; set; } = string.Empty;
    public string BiosSerial { get; set; } = string.Empty;
    public string DiskSerial { get; set; } = string.Empty;

    public string ToJson() => JsonConvert.SerializeObject(this);

    public static MachineFingerprint? FromJson(string json) => JsonConvert.DeserializeObject<MachineFingerprint>(json);

    /// <summary>
    /// Weighted share (0-100) of identifiers that agree; one known on neither side counts for nothing.
    /// </summary>
    public int MatchScore(MachineFingerprint other)
    {
        // The weights add up to 100, so the score is a percentage whenever all five identifiers
        // are known.
        var parts = new (string Mine, string Theirs, int Weight)[]
        {
            (SystemUuid, other.SystemUuid, 25),
            (BoardSerial, other.BoardSerial, 30),
            (CpuId, other.CpuId, 20),
            (BiosSerial, other.BiosSerial, 15),
            (DiskSerial, other.DiskSerial, 10)
        };

        int total = 0, matched = 0;
        foreach (var (mine, theirs, weight) in parts)
        {
            // An identifier empty on both sides is left out of the total. If it is empty on one
            // side only, it still counts in the total and fails to match.
            if (string.IsNullOrEmpty(mine) && string.IsNullOrEmpty(theirs))
                continue;
            total += weight;
            if (string.Equals(mine, theirs, StringComparison.OrdinalIgnoreCase))
                matched += weight;
        }
        // Integer division truncates. Example: CPU id empty on both sides and the disk differing
        // gives total 80 and matched 70, so the score is 70*100/80 = 87.
        return total == 0 ? 0 : matched * 100 / total;
    }

    /// <summary>
    /// With all identifiers known, a different disk alone still scores 90 and matches. A different
    /// board alone scores 70 and does not.
    /// </summary>
    public bool IsMatch(MachineFingerprint other, int threshold = 80) => MatchScore(other) >= threshold;
}
