/*
 * Process-wide service slots that start null and must be assigned before any read.
 */
using PrivoTra.Core.Interfaces;

namespace PrivoTra.Core;

public static class CorePlatform
{
    public static IMachineFingerprint MachineFingerprint { get; set; } = null!;
    public static IEncryptionService EncryptionService { get; set; } = null!;
}
