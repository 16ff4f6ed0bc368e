using System.Data;

namespace JalteRix.Data;

public interface IPostGreSqlData
{
    bool IsPostGreSqlConnString(string connString);
    Task<DataTable> ExecuteAsync(string connString, string sql, CancellationToken ct = default);
}
