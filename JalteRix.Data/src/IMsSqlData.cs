/*
 * Declares recognising MsSql connection strings, running a query into a DataTable, and checking a
 * query with IsSafeQuery.
 */
using System.Data;

namespace JalteRix.Data;

public interface IMsSqlData
{
    bool IsMsSqlConnString(string connString);
    Task<DataTable> ExecuteQueryAsync(string sql, string connString);
    bool IsSafeQuery(string sql);
}
