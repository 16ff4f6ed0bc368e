using System.Data;

namespace JalteRix.Data;

public interface IMySqlData
{
    bool IsMySqlConnString(string connString);
    Task<DataTable> ExecuteAsync(string connString, string sql, CancellationToken ct = default);
}
