/*
 * Encrypts strings with Windows DPAPI in the current user's scope, so only the same Windows user
 * can decrypt them, and returns the result as Base64. The bool and int helpers round-trip through
 * the string methods. Empty input and any failure both produce an empty string, which the typed
 * decoders turn into false or 0.
 */
using System.Security.Cryptography;
using System.Text;
using PrivoTra.Core.Interfaces;

namespace PrivoTra.Services;

/// <summary>
/// Concrete adapter OWNED BY THE WINDOWS APP.
/// Wraps the platform's cryptographic API (DPAPI) and implements
/// the domain-defined IEncryptionService contract.
/// </summary>
public sealed class WindowsEncryptionService : IEncryptionService
{
    /// <summary>
    /// Extra entropy mixed into protection; the same bytes must be passed when decrypting, so
    /// changing them leaves existing ciphertexts unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PrivoTra_v1.0_2025");

    public string Encrypt(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
            return string.Empty;

        try
        {
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            var encryptedBytes = ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encryptedBytes);
        }
        catch (Exception ex)
        {
            LogService.Error("Encryption failed", ex);
            return string.Empty;
        }
    }

    public string Decrypt(string encryptedText)
    {
        if (string.IsNullOrEmpty(encryptedText))
            return string.Empty;

        try
        {
            var encryptedBytes = Convert.FromBase64String(encryptedText);
            var plainBytes = ProtectedData.Unprotect(encryptedBytes, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch (Exception ex)
        {
            LogService.Error("Decryption failed", ex);
            return string.Empty;
        }
    }

    public string EncryptBool(bool value) => Encrypt(value.ToString());

    public bool DecryptBool(string encryptedValue)
    {
        var decrypted = Decrypt(encryptedValue);
        // Parses the "True"/"False" text written by EncryptBool; anything that fails to parse
        // counts as false.
        return bool.TryParse(decrypted, out var result) && result;
    }

    public string EncryptInt(int value) => Encrypt(value.ToString());

    public int DecryptInt(string encryptedValue)
    {
        var decrypted = Decrypt(encryptedValue);
        return int.TryParse(decrypted, out var result) ? result : 0;
    }
}
