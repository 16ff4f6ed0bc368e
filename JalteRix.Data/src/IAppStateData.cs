namespace JalteRix.Data;

public interface IAppStateData
{
    /// <summary>
    /// Overwrites any existing value for the same key.
    /// </summary>
    Task UpsertAsync(string key, string value);
    /// <summary>
    /// Returns null when the key is absent.
    /// </summary>
    Task<string?> GetAsync(string key);
    Task DeleteAsync(string key);
    Task<int> CountRowsAsync();
    /// <summary>
    /// Returns the number of admin users created.
    /// </summary>
    Task<int> EnsureDefaultAdminUserAsync();
}
