/*
 * Declares recognising Oracle connection strings and running a cancellable query into a DataTable.
 */
using System.Data;

namespace JalteRix.Data;

public interface IOracleData
{
    bool IsOracleConnString(string connString);
    Task<DataTable> ExecuteQueryAsync(string sql, string connString, CancellationToken ct = default);
}
