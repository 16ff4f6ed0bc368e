namespace JalteRix.Data;

public interface IAppStateData
{
    /// <summary>
    /// Overwrites any existing value for the same key.
    /// </summary>
    Task SetAsync(string key, string value);
    /// <summary>
    /// Returns null when the key is absent.
    /// </summary>
    Task<string?> GetAsync(string key);
    Task DeleteAsync(string key);
    Task<int> CountRowsAsync();
}
