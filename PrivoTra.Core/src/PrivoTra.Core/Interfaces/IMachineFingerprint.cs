/*
 * Contract for identifying this machine and scoring another fingerprint against it; IsMatch's
 * threshold defaults to 80.
 */
namespace PrivoTra.Core.Interfaces;

public interface IMachineFingerprint
{
    string GetMachineId();
    string GetFingerprintJson();
    int MatchScore(string otherFingerprintJson);
    bool IsMatch(string otherFingerprintJson, int threshold = 80);
}
