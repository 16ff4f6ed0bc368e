/*
 * Stores key/value app state and per-profile access tokens in SQLite through ISqliteData, passing
 * tokens through IEncryptionService on write and read. Key/value methods bind the key as "k" and
 * the value as "v", while token methods bind "id" and the access-token column. GetTokenAsync
 * accepts both cipher and plain stored values, and MigratePlaintextTokensAsync rewrites each
 * stored token encrypted under the current key. EnsureDefaultAdminUserAsync seeds an admin through
 * UsersData only when no admin row exists.
 */
using JalteRix.Data.Setup;
using Microsoft.Extensions.Configuration;

namespace JalteRix.Data;

public class AppStateData : IAppStateData
{
    private readonly ISqliteData _sqliteData;
    private readonly IEncryptionService _encryptionService;
    /// <summary>
    /// Optional; when null, EnsureDefaultAdminUserAsync uses its built-in email and password.
    /// </summary>
    private readonly IConfiguration? _configuration;

    public AppStateData(ISqliteData sqliteData, IEncryptionService encryptionService, IConfiguration? configuration = null)
    {
        _sqliteData = sqliteData;
        _encryptionService = encryptionService;
        _configuration = configuration;
    }

    public Task UpsertAsync(string key, string value) =>
        _sqliteData.ExecuteAsync(SqlScripts.UpsertAppState, new Dictionary<string, object?> { ["k"] = key, ["v"] = value });

    public async Task<string?> GetAsync(string key)
    {
        var rows = await _sqliteData.QueryAsync(SqlScripts.GetAppState, new Dictionary<string, object?> { ["k"] = key });
        // Only the first row is read, and a missing key and a null "v" column both give null.
        return rows.Count == 0 ? null : rows[0]["v"]?.ToString();
    }

    public Task DeleteAsync(string key) =>
        _sqliteData.ExecuteAsync(SqlScripts.DeleteAppState, new Dictionary<string, object?> { ["k"] = key });

    public async Task<int> CountRowsAsync() =>
        Convert.ToInt32(await _sqliteData.ExecuteScalarAsync("SELECT COUNT(1) FROM sys_app_state;"));

    /// <summary>
    /// Creates an admin user when none exists: the configured Admin:InitialEmail and
    /// Admin:InitialPassword, else admin@localhost / admin, flagged to change the password.
    /// Returns the number of users created.
    /// </summary>
    public async Task<int> EnsureDefaultAdminUserAsync()
    {
        if (Convert.ToInt32(await _sqliteData.ExecuteScalarAsync("SELECT COUNT(1) FROM Users WHERE IsAdmin = 1;")) > 0) return 0;
        // The pattern match treats a missing and an empty setting alike, so an empty InitialEmail
        // still falls back to the default.
        string email = _configuration?["Admin:InitialEmail"] is { Length: > 0 } e ? e : "admin@localhost";
        string password = _configuration?["Admin:InitialPassword"] is { Length: > 0 } p ? p : "admin";
        // The password is hashed before it reaches UsersData, so only the hash is stored.
        await new UsersData(_sqliteData).CreateAsync(email, PasswordHasher.Hash(password), "Administrator", true, true);
        return 1;
    }

    public async Task SaveTokenAsync(string profileId, string accessToken)
    {
        // Encrypting here means the stored column holds cipher text rather than the raw token.
        var encrypted = _encryptionService.Encrypt(accessToken);
        await _sqliteData.ExecuteAsync(
            Sql.AppState.UpsertAccessToken(),
            new Dictionary<string, object?> { ["id"] = profileId, [Columns.AccessToken] = encrypted });
    }

    public async Task<string?> GetTokenAsync(string profileId)
    {
        var result = await _sqliteData.QueryAsync(
            Sql.AppState.SelectAccessToken(),
            new Dictionary<string, object?> { ["id"] = profileId });
        // No row, an empty column and a failed decrypt below all give null, so callers see one "no
        // token" result.
        if (result.Count == 0) return null;
        
        var cipherToken = result[0][Columns.AccessToken]?.ToString();
        if (string.IsNullOrEmpty(cipherToken)) return null;
        
        try
        {
            // Values that do not read as cipher text are returned as stored, so tokens written
            // before encryption keep working until migrated.
            return _encryptionService.IsEncrypted(cipherToken)
                ? _encryptionService.Decrypt(cipherToken) 
                : cipherToken;
        }
        catch
        {
            // Corrupt or stale token; return null to force re-authentication
            return null;
        }
    }

    public async Task ClearTokenAsync(string profileId)
    {
        await _sqliteData.ExecuteAsync(
            Sql.AppState.DeleteAll(),
            new Dictionary<string, object?> { ["id"] = profileId });
    }

    public async Task<int> MigratePlaintextTokensAsync()
    {
        var rows = await _sqliteData.QueryAsync(Sql.AppState.SelectAllProfiles(), null);
        var migrated = 0;

        foreach (var row in rows)
        {
            var id = row["id"]?.ToString();
            var token = row[Columns.AccessToken]?.ToString();
            
            // Rows lacking an id or token are skipped and not counted.
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(token)) continue;
            
            // Plain tokens get encrypted; values that read as cipher text get decrypted and
            // re-encrypted under the current key.
            try
            {
                var plaintext = _encryptionService.IsEncrypted(token) ? _encryptionService.Decrypt(token) : token;
                var encrypted = _encryptionService.Encrypt(plaintext);
                await _sqliteData.ExecuteAsync(
                    Sql.AppState.UpsertAccessToken(),
                    new Dictionary<string, object?> { ["id"] = id, [Columns.AccessToken] = encrypted });
                // Counted only after the write succeeds; with three rows where one fails to
                // decrypt, the result is 2 and the failing row keeps its old value.
                migrated++;
            }
            catch
            {
                // Skip rows that cannot be decrypted
            }
        }

        // This is the number of rows rewritten, not the number read.
        return migrated;
    }
}
