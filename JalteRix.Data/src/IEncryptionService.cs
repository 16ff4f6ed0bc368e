/*
 * Declares encrypting and decrypting strings and testing whether a value is already encrypted.
 */
namespace JalteRix.Data;

public interface IEncryptionService
{
    string Encrypt(string plaintext);
    string Decrypt(string cipher);
    bool IsEncrypted(string value);
    bool IsPasswordEncrypted(string value);
}
