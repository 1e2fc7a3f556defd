/*
 * Adapts the static MachineInfo and MachineFingerprint helpers to the IMachineFingerprint
 * interface. It compares the local machine's fingerprint, fetched on each call, with one supplied
 * as JSON. Every method except GetMachineId catches all exceptions and returns a neutral result
 * instead: a placeholder JSON object, a score of 0, or no match.
 */
using PrivoTra.Core.Interfaces;
using Newtonsoft.Json;

namespace PrivoTra.Services;

/// <summary>
/// Concrete adapter OWNED BY THE WINDOWS APP.
/// Wraps the platform fingerprinting API and implements
/// the domain-defined IMachineFingerprint contract.
/// </summary>
public sealed class WindowsMachineFingerprintAdapter : IMachineFingerprint
{
    public string GetMachineId() => MachineInfo.GetMachineId();

    public string GetFingerprintJson()
    {
        try
        {
            return MachineInfo.GetFingerprint().ToJson();
        }
        catch
        {
            return JsonConvert.SerializeObject(new { fallback = "fingerprint_unavailable" });
        }
    }

    public int MatchScore(string otherFingerprintJson)
    {
        try
        {
            var other = MachineFingerprint.FromJson(otherFingerprintJson);
            if (other == null) return 0;
            return MachineInfo.GetFingerprint().MatchScore(other);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// The default threshold of 80 is passed to the fingerprint's own IsMatch.
    /// </summary>
    public bool IsMatch(string otherFingerprintJson, int threshold = 80)
    {
        try
        {
            var other = MachineFingerprint.FromJson(otherFingerprintJson);
            if (other == null) return false;
            return MachineInfo.GetFingerprint().IsMatch(other, threshold);
        }
        catch
        {
            return false;
        }
    }
}
