using DbUtil.Entities;

namespace JalteRix.Data;

public class AppStateData : IAppStateData
{
    private readonly ISqliteData _sqliteData;
    private readonly IEncryptionService _encryptionService;

    public AppStateData(ISqliteData sqliteData, IEncryptionService encryptionService)
    {
        _sqliteData = sqliteData;
        _encryptionService = encryptionService;
    }

    public async Task SaveTokenAsync(string profileId, string accessToken)
    {
        // The token is always encrypted before it reaches the database.
        var encrypted = _encryptionService.EncryptString(accessToken);
        await _sqliteData.ExecuteAsync(
            Sql.AppState.UpsertAccessToken(),
            new Dictionary<string, object?> { ["id"] = profileId, [Columns.AccessToken] = encrypted });
    }

    public async Task<string?> GetTokenAsync(string profileId)
    {
        var result = await _sqliteData.QueryAsync(
            Sql.AppState.SelectAccessToken(),
            new Dictionary<string, object?> { ["id"] = profileId });
        // A profile with no row yields null rather than an error.
        if (result.Count == 0) return null;
        
        var cipherToken = result[0][Columns.AccessToken]?.ToString();
        // A null or empty column is treated as no token, and decryption is never attempted on it.
        if (string.IsNullOrEmpty(cipherToken)) return null;
        
        try
        {
            // A stored value that is not cipher text is returned unchanged, so callers get it
            // without decryption.
            return _encryptionService.IsCipherText(cipherToken)
                ? _encryptionService.DecryptString(cipherToken) 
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
            
            // Rows without an id or a token cannot be upserted and are passed over.
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(token)) continue;
            
            // Only values that read as cipher text and not as plaintext get decrypted and
            // re-encrypted. Everything else stays as stored.
            if (!_encryptionService.IsCipherText(token) 
                || _encryptionService.IsPlaintext(token))
            {
                continue;
            }

            try
            {
                var plaintext = _encryptionService.DecryptString(token);
                var encrypted = _encryptionService.EncryptString(plaintext);
                await _sqliteData.ExecuteAsync(
                    Sql.AppState.UpsertAccessToken(),
                    new Dictionary<string, object?> { ["id"] = id, [Columns.AccessToken] = encrypted });
                // Counts only rows whose new value was written. A row that throws during decrypt,
                // encrypt or write is not counted.
                migrated++;
            }
            catch
            {
                // Skip rows that cannot be decrypted
            }
        }

        return migrated;
    }
}
