/*
 * Contract for encrypting strings, plus helpers that carry bool and int values through encrypted
 * strings and back.
 */
using PrivoTra;

namespace PrivoTra.Core.Interfaces;

public interface IEncryptionService
{
    string Encrypt(string plainText);
    string Decrypt(string encryptedText);
    string EncryptBool(bool value);
    bool DecryptBool(string encryptedValue);
    string EncryptInt(int value);
    int DecryptInt(string encryptedValue);
}
