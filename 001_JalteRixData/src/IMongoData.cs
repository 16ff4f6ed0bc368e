using System.Data;

namespace JalteRix.Data;

public interface IMongoData
{
    bool IsMongoConnString(string connString);
    Task<List<string>> GetCollectionsAsync(string connString, string database);
    Task<List<string>> GetDatabasesAsync(string connString);
    /// <summary>
    /// maxRows caps the documents returned; each result is one string per document.
    /// </summary>
    Task<List<string>> ExecuteAsync(string connString, string dbName, string collection, string mqlBody, int maxRows, CancellationToken ct = default);
    /// <summary>
    /// nodeType selects which structure is described.
    /// </summary>
    Task<DataTable> GetStructureAsync(string connString, string database, string collection, string nodeType, CancellationToken ct = default);
}
