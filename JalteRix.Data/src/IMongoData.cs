using System.Data;

namespace JalteRix.Data;

public interface IMongoData
{
    bool IsMongoConnString(string connString);
    Task<List<string>> GetCollectionsAsync(string database, string connString);
    Task<List<string>> GetDatabasesAsync(string connString);
    /// <summary>
    /// maxRows caps the documents returned; each result is one string per document.
    /// </summary>
    Task<List<string>> ExecuteAsync(string dbName, string collection, string mqlBody, string connString, int maxRows, CancellationToken ct = default);
    /// <summary>
    /// whereJson selects the documents whose fields are laid out as a table.
    /// </summary>
    Task<DataTable> GetStructureAsync(string database, string collection, string? whereJson, string connString, CancellationToken ct = default);
}
