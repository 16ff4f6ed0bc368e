using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace JalteRix.Data;

/// <summary>
/// AES-256-GCM with the instance master key ("Encryption:MasterKey", Base64 of 32 bytes). Cipher
/// text is "enc:v1:" + Base64(key id | nonce | tag | data); the key id is the first 8 bytes of the
/// key's SHA-256, so values written under a previous key ("Encryption:PreviousKeys") still decrypt.
/// </summary>
public class EncryptionService : IEncryptionService
{
    public const string MasterKeyConfigKey = "Encryption:MasterKey";
    public const string PreviousKeysSection = "Encryption:PreviousKeys";
    private const string Prefix = "enc:v1:";
    private const int IdSize = 8, NonceSize = 12, TagSize = 16;

    private readonly byte[] _currentKey;
    private readonly List<byte[]> _keys = [];

    public EncryptionService(IConfiguration configuration)
    {
        string master = configuration[MasterKeyConfigKey]
            ?? throw new InvalidOperationException($"{MasterKeyConfigKey} is required.");
        _currentKey = Convert.FromBase64String(master);
        _keys.Add(_currentKey);
        foreach (IConfigurationSection previous in configuration.GetSection(PreviousKeysSection).GetChildren())
        {
            if (!string.IsNullOrWhiteSpace(previous.Value)) _keys.Add(Convert.FromBase64String(previous.Value));
        }
    }

    public string Encrypt(string plaintext)
    {
        byte[] data = Encoding.UTF8.GetBytes(plaintext);
        byte[] output = new byte[IdSize + NonceSize + TagSize + data.Length];
        KeyId(_currentKey).CopyTo(output, 0);
        Span<byte> nonce = output.AsSpan(IdSize, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(_currentKey, TagSize);
        aes.Encrypt(nonce, data, output.AsSpan(IdSize + NonceSize + TagSize), output.AsSpan(IdSize + NonceSize, TagSize));
        return Prefix + Convert.ToBase64String(output);
    }

    /// <summary>A value that is not cipher text (a legacy plain value) is returned unchanged.</summary>
    public string Decrypt(string cipher)
    {
        if (!IsEncrypted(cipher)) return cipher;
        byte[] input = Convert.FromBase64String(cipher[Prefix.Length..]);
        byte[] key = _keys.FirstOrDefault(k => KeyId(k).AsSpan().SequenceEqual(input.AsSpan(0, IdSize)))
            ?? throw new CryptographicException("The value was encrypted with an unknown key.");
        byte[] data = new byte[input.Length - IdSize - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(input.AsSpan(IdSize, NonceSize), input.AsSpan(IdSize + NonceSize + TagSize), input.AsSpan(IdSize + NonceSize, TagSize), data);
        return Encoding.UTF8.GetString(data);
    }

    public bool IsEncrypted(string value) =>
        !string.IsNullOrEmpty(value) && value.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>True when the value is cipher text written under the current master key.</summary>
    public bool IsPasswordEncrypted(string value)
    {
        if (!IsEncrypted(value)) return false;
        try
        {
            byte[] input = Convert.FromBase64String(value[Prefix.Length..]);
            return input.Length >= IdSize && KeyId(_currentKey).AsSpan().SequenceEqual(input.AsSpan(0, IdSize));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static byte[] KeyId(byte[] key) => SHA256.HashData(key)[..IdSize];
}
