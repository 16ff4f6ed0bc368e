using System.Security.Cryptography;
using System.Text;

namespace JalteRix.Business;

/// <summary>
/// Passphrase encryption of exported connection strings: PBKDF2-SHA256 derives an AES-256-GCM
/// key from the passphrase and a random salt; the output is Base64 of salt, nonce, tag and cipher
/// text. Decrypting with another passphrase fails with AuthenticationTagMismatchException.
/// </summary>
public static class ExportEncryptionHelper
{
    private const int Iterations = 100_000, SaltSize = 16, NonceSize = 12, TagSize = 16, KeySize = 32;

    public static string Encrypt(string plaintext, string passphrase)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] plain = Encoding.UTF8.GetBytes(plaintext);
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[TagSize];
        using (var aes = new AesGcm(DeriveKey(passphrase, salt), TagSize))
            aes.Encrypt(nonce, plain, cipher, tag);
        return Convert.ToBase64String([.. salt, .. nonce, .. tag, .. cipher]);
    }

    public static string Decrypt(string encoded, string passphrase)
    {
        byte[] data = Convert.FromBase64String(encoded);
        if (data.Length < SaltSize + NonceSize + TagSize)
            throw new CryptographicException("The exported value is too short.");
        byte[] salt = data[..SaltSize];
        byte[] nonce = data[SaltSize..(SaltSize + NonceSize)];
        byte[] tag = data[(SaltSize + NonceSize)..(SaltSize + NonceSize + TagSize)];
        byte[] cipher = data[(SaltSize + NonceSize + TagSize)..];
        byte[] plain = new byte[cipher.Length];
        using (var aes = new AesGcm(DeriveKey(passphrase, salt), TagSize))
            aes.Decrypt(nonce, cipher, tag, plain);
        return Encoding.UTF8.GetString(plain);
    }

    private static byte[] DeriveKey(string passphrase, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
}
