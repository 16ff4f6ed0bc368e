using System.Data;

namespace JalteRix.Data;

public interface IOracleData
{
    bool IsOracleConnString(string connString);
    Task<DataTable> ExecuteAsync(string connString, string sql, CancellationToken ct = default);
}
