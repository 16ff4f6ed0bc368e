/*
 * Declares the application's own SQLite store: an availability check, creating the database, and
 * running parameterised statements, row queries, scalar reads and read-only queries into a
 * DataTable.
 */
using System.Data;
using DbUtil.Entities;

namespace JalteRix.Data;

public interface ISqliteData
{
    Task<DbAccessStatus> AppDbIsAvailableAsync();
    Task EnsureDatabaseAsync();
    Task ExecuteAsync(string sql, Dictionary<string, object?>? parameters = null);
    Task<List<Dictionary<string, object?>>> QueryAsync(string sql, Dictionary<string, object?>? parameters = null);
    Task<object?> ExecuteScalarAsync(string sql, Dictionary<string, object?>? parameters = null);
    Task<DataTable> ExecuteReadonlyAsync(string sql, Dictionary<string, object?>? parameters = null);
}
