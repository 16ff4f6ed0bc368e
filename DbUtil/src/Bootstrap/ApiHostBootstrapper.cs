/*
 * Decides where the application keeps persistent data, makes sure a keys file with a random
 * signing secret and master key exists there, and adds those keys to the web host's configuration.
 * InstanceKeys.Configure picks the directory, either from the folder of a configured database path
 * or from DataFolderLocator. It then reads and validates an existing keys file, or writes a new
 * one to a uniquely named temporary file and moves it into place. Last, it adds an in-memory
 * configuration layer with the keys and any earlier master keys. KeysPath and the created flag are
 * static state that Configure sets for later callers. The rate limiting classes are plain holders
 * with accessor methods.
 */
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using App;

namespace Bootstrap;

/// <summary>
/// Picks where persistent data lives: ProgramData on Windows, otherwise the XDG data
/// home or a folder under the user's home directory. The directory is created.
/// </summary>
public static class DataFolderLocator
{
    public const string SentinelName = "ReadSentinel";

    /// <summary>
    /// Each call works out the path again and creates the directory. CreateDirectory does nothing
    /// when the directory already exists, so repeated calls return the same path without error
    /// while the environment stays the same.
    /// </summary>
    public static string Resolve()
    {
        string baseDir;
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // SpecialFolderOption.Create asks the runtime to create the common application data
            // folder if it is missing.
            baseDir = Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolderOption.Create);
        }
        else
        {
            string? xdgDataHome = Environment.GetEnvironmentVariable(StringTable.GetText47());
            // A value that is empty or only whitespace counts as unset and falls through to the
            // home-directory branch.
            if (!string.IsNullOrWhiteSpace(xdgDataHome))
            {
                baseDir = xdgDataHome;
            }
            else
            {
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // When the user profile path is unavailable, an environment variable is tried
                // next, and after that the application base directory.
                if (string.IsNullOrWhiteSpace(home))
                    home = Environment.GetEnvironmentVariable(StringTable.GetText48()) ?? AppContext.BaseDirectory;
                baseDir = Path.Combine(home, StringTable.GetText49());
            }
        }

        if (string.IsNullOrWhiteSpace(baseDir))
            baseDir = AppContext.BaseDirectory; // last-resort guard

        // The application subfolder is appended whichever base was chosen, so data never sits
        // directly in the base folder.
        string dataDir = Path.Combine(baseDir, StringTable.GetText50());
        Directory.CreateDirectory(dataDir);
        return dataDir;
    }
}

/// <summary>
/// Ensures a keys file with a signing secret and a master key exists in the data directory
/// (created on first run with owner-only access), then layers the keys onto configuration.
/// </summary>
public static class InstanceKeys
{
    public const string KeysFileName = "instance-keys.json";

    /// <summary>
    /// Full path of the keys file. It stays null until Configure has run.
    /// </summary>
    public static string? KeysPath { get; private set; }

    /// <summary>True only when this launch wrote the keys file.</summary>
    private static bool _didWrite;

    /// <summary>
    /// False when the file already existed, and false when another process created it first.
    /// </summary>
    public static bool GetFileCreated() => _didWrite;

    public static void Configure(WebApplicationBuilder builder)
    {
        var configuration = builder.Configuration;
        // The keys file goes in the same directory as an explicitly configured database, so both
        // move together when that path is set.
        string dataDir = ResolveDataDir(configuration);
        string keysFilePath = Path.Combine(dataDir, StringTable.GetText51());
        KeysPath = keysFilePath;

        (string hmacSecret, string masterKeyB64) = ResolveOrGenerateKeys(keysFilePath);

        // This collection is added as the last configuration source, so its values take precedence
        // over earlier sources for the same keys.
        var overrides = new Dictionary<string, string?>
        {
            [StringTable.GetText52()] = hmacSecret,
            [StringTable.GetText53()] = masterKeyB64,
        };

        // A differently configured master key is kept as the primary previous key,
        // followed by any other distinct previous keys already configured.
        string? configuredKey = configuration[StringTable.GetText53()];
        if (!string.IsNullOrWhiteSpace(configuredKey) && configuredKey != masterKeyB64)
        {
            // Example: configured key A, file key B and previous list [A, C, B, D] give A as the
            // primary previous key and numbered entries 1 = C and 2 = D, because A and B are
            // filtered out.
            List<string?> previousKeys = configuration.GetSection(StringTable.GetText54()).GetChildren()
                .Select(section => section.Value)
                .Where(key => !string.IsNullOrWhiteSpace(key) && key != configuredKey && key != masterKeyB64)
                .ToList();
            overrides[StringTable.GetText55()] = configuredKey;
            for (int i = 0; i < previousKeys.Count; i++)
            {
                overrides[$"{StringTable.GetText56()}{i + 1}"] = previousKeys[i];
            }
        }

        builder.Configuration.AddInMemoryCollection(overrides);
    }

    /// <summary>
    /// The directory of an explicitly configured database path, otherwise the data
    /// directory resolved by <see cref="DataFolderLocator"/>.
    /// </summary>
    private static string ResolveDataDir(IConfiguration configuration)
    {
        // GetFullPath resolves a relative configured path against the current working directory.
        string? explicitPath = configuration.GetValue<string>(StringTable.GetText40());
        if (!string.IsNullOrWhiteSpace(explicitPath))
        {
            string? explicitDir = Path.GetDirectoryName(Path.GetFullPath(explicitPath));
            // A path with no directory part, such as a root, falls through to the default data
            // directory.
            if (!string.IsNullOrEmpty(explicitDir))
            {
                Directory.CreateDirectory(explicitDir);
                return explicitDir;
            }
        }

        return DataFolderLocator.Resolve();
    }

    private static (string HmacSecret, string MasterKeyB64) ResolveOrGenerateKeys(string keysFilePath)
    {
        // An existing file is never regenerated. A malformed one makes startup fail in
        // ReadAndValidate instead of replacing the keys.
        if (File.Exists(keysFilePath)) return ReadAndValidate(keysFilePath);

        // 64 random bytes become an 88-character Base64 signing secret and 32 bytes a 44-character
        // master key, both above the 40-character minimum that ReadAndValidate enforces.
        string hmacSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(64));
        string masterKeyB64 = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

        string json = new System.Text.Json.Nodes.JsonObject
        {
            [StringTable.GetText57()] = 1,
            [StringTable.GetText58()] = DateTime.UtcNow.ToString(StringTable.GetText59()),
            [StringTable.GetText60()] = hmacSecret,
            [StringTable.GetText61()] = masterKeyB64,
        }.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

        // The unique temporary name in the same directory keeps concurrent writers apart, and the
        // file takes its final name only after it is fully written.
        string tempPath = keysFilePath + StringTable.GetText62() + Guid.NewGuid().ToString(StringTable.GetText63()) + StringTable.GetText64();
        try
        {
            WriteRestrictedFile(tempPath, json);
            // With overwrite set to false, Move fails if another process created the keys file in
            // the meantime, and the catch below handles that case.
            File.Move(tempPath, keysFilePath, overwrite: false);
            _didWrite = true;
            return (hmacSecret, masterKeyB64);
        }
        catch (IOException) when (File.Exists(keysFilePath))
        {
            // Another process won the race between our existence check and Move — use theirs.
            return ReadAndValidate(keysFilePath);
        }
        finally
        {
            // This runs on every path. After a successful Move the temporary file is gone, so it
            // only removes leftovers from failures.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { /* best effort */ }
        }
    }

    private static (string HmacSecret, string MasterKeyB64) ReadAndValidate(string keysFilePath)
    {
        try
        {
            var root = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(keysFilePath));
            string? hmac = root?[StringTable.GetText60()]?.GetValue<string>();
            string? masterKeyB64 = root?[StringTable.GetText61()]?.GetValue<string>();
            // The 40-character minimum rejects short values. Freshly generated keys are 88 and 44
            // characters long.
            if (string.IsNullOrWhiteSpace(hmac) || string.IsNullOrWhiteSpace(masterKeyB64)
                || hmac.Length < 40 || masterKeyB64.Length < 40)
            {
                throw new InvalidDataException(StringTable.GetText65());
            }
            return (hmac, masterKeyB64);
        }
        catch (Exception ex)
        {
            // Every failure, including parse errors, missing values and the validation error
            // above, is rethrown with the file path and the original message, and the original
            // exception becomes the inner exception.
            throw new InvalidOperationException(
                $"{StringTable.GetText66()}{keysFilePath}{StringTable.GetText67()}{ex.Message}{StringTable.GetText68()}" +
                StringTable.GetText69(), ex);
        }
    }

    /// <summary>
    /// Creates <paramref name="filePath"/> and writes <paramref name="content"/>. On Windows
    /// the file gets an explicit, non-inherited ACL for SYSTEM, Administrators and the current
    /// user; elsewhere it is created readable and writable by the owner only.
    /// </summary>
    private static void WriteRestrictedFile(string filePath, string content)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var security = new FileSecurity();
            // Protecting the rules without preserving inheritance drops permissions inherited from
            // the parent folder, so only the rules added below apply.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            foreach (var sid in GetWindowsTrustedIdentities())
            {
                security.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl, AccessControlType.Allow));
            }

            // CreateNew fails if the path already exists. The ACL is applied as the file is
            // created, and WriteThrough asks the OS to write through its cache.
            using var stream = new FileInfo(filePath).Create(FileMode.CreateNew, FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.WriteThrough, security);
            using var writer = new StreamWriter(stream);
            writer.Write(content);
        }
        else
        {
            // On non-Windows the file is created with owner read and write only, so it never
            // exists with default permissions.
            using var stream = new FileStream(filePath, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite });
            // UnixCreateMode takes effect only when the stream creates the file, which the unique
            // temporary name ensures here.
            using var writer = new StreamWriter(stream);
            writer.Write(content);
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IEnumerable<SecurityIdentifier> GetWindowsTrustedIdentities()
    {
        var sids = new List<SecurityIdentifier>
        {
            new(WellKnownSidType.LocalSystemSid, null),
            new(WellKnownSidType.BuiltinAdministratorsSid, null),
        };

        var current = WindowsIdentity.GetCurrent().User;
        // The current user is added only when it differs from the SIDs already listed, for example
        // not when running as SYSTEM, so no duplicate rule is made.
        if (current is not null && !sids.Contains(current))
            sids.Add(current);

        return sids;
    }
}

/// <summary>
/// Holds rate limiting settings. They are enabled by default with an empty rule list, and
/// SectionName keeps the section name as a constant.
/// </summary>
public class RateLimitingOptions
{
    public const string SectionName = "RateLimiting";

    private bool _enabled = true;
    private List<RateLimitRule> _rules = [];

    public bool GetEnabled() => _enabled;
    public void SetEnabled(bool value) => _enabled = value;
    public List<RateLimitRule> GetRules() => _rules;
    public void SetRules(List<RateLimitRule> value) => _rules = value;
}

public class RateLimitRule
{
    private string _name = string.Empty;
    private int _limit;
    private int _windowSeconds;
    /// <summary>
    /// The queue limit defaults to 4, while the limit and the window default to 0 until they are
    /// set.
    /// </summary>
    private int _queueLimit = 4;

    public string GetName() => _name;
    public void SetName(string value) => _name = value;
    public int GetLimit() => _limit;
    public void SetLimit(int value) => _limit = value;
    public int GetWindowSeconds() => _windowSeconds;
    public void SetWindowSeconds(int value) => _windowSeconds = value;
    public int GetQueueLimit() => _queueLimit;
    public void SetQueueLimit(int value) => _queueLimit = value;
}
