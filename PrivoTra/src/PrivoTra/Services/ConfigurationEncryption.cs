using System.Security.Cryptography;
using PrivoTra.Core;

namespace PrivoTra;

/// <summary>
/// Keeps settings.json encrypted on disk through the platform's IEncryptionService (DPAPI on Windows).
/// </summary>
public static class ConfigurationEncryption
{
    /// <summary>
    /// True for the Base64 text Encrypt writes; false for plain JSON.
    /// </summary>
    public static bool IsEncrypted(string content)
    {
        var text = content?.Trim();
        // Null, empty, or text starting with '{' counts as plain JSON.
        if (string.IsNullOrEmpty(text) || text.StartsWith('{'))
            return false;

        // Decoded bytes are always fewer than the Base64 characters, so text.Length is a large
        // enough buffer.
        return Convert.TryFromBase64String(text, new byte[text.Length], out _);
    }

    public static string Encrypt(string json)
    {
        var encrypted = CorePlatform.EncryptionService.Encrypt(json);
        // An empty result is treated as failure, so settings are never written empty.
        if (string.IsNullOrEmpty(encrypted))
            throw new CryptographicException("Configuration could not be encrypted.");
        return encrypted;
    }

    public static string Decrypt(string content)
    {
        // Trimmed to match IsEncrypted, which also trims.
        var json = CorePlatform.EncryptionService.Decrypt(content.Trim());
        if (string.IsNullOrEmpty(json))
            throw new CryptographicException("Configuration could not be decrypted.");
        return json;
    }
}
