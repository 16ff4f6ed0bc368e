/*
 * Declares recognising MySql connection strings and running a cancellable query into a DataTable.
 */
using System.Data;

namespace JalteRix.Data;

public interface IMySqlData
{
    bool IsMySqlConnString(string connString);
    Task<DataTable> ExecuteQueryAsync(string sql, string connString, CancellationToken ct = default);
}
