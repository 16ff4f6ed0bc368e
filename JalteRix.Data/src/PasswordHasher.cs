/*
 * Hashes passwords with PBKDF2-SHA256 and a fresh random salt and checks them against stored
 * strings. Verify reads the iteration count, salt and hash length back from the stored string, so
 * it does not use the current constants.
 */
using System.Security.Cryptography;

namespace JalteRix.Data;

/// <summary>
/// PBKDF2-SHA256 password hashes stored as "pbkdf2$iterations$salt$hash" (Base64 parts).
/// </summary>
public static class PasswordHasher
{
    /// <summary>
    /// A 16-byte salt, a 32-byte hash and 100,000 iterations, used only when hashing. The count is
    /// written into each stored string.
    /// </summary>
    private const int Iterations = 100_000, SaltSize = 16, HashSize = 32;

    public static string Hash(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashSize);
        return $"pbkdf2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string password, string stored)
    {
        string[] parts = stored.Split('$');
        // A string that doesn't split into exactly four parts, lacks the "pbkdf2" tag or has a
        // non-numeric count returns false without deriving anything.
        if (parts.Length != 4 || parts[0] != "pbkdf2" || !int.TryParse(parts[1], out int iterations)) return false;
        byte[] expected = Convert.FromBase64String(parts[3]);
        // Derives with the stored salt and count, and at the stored hash's length, so older
        // strings with other settings still verify.
        byte[] actual = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[2]), iterations, HashAlgorithmName.SHA256, expected.Length);
        // FixedTimeEquals reads both arrays in full rather than stopping at the first differing
        // byte.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
}
