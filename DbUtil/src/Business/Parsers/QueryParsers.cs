using System.Text.Json;
using DbUtil.Entities.Responses;
using JalteRix.Data;

namespace JalteRix.Business.Parsers;

/// <summary>
/// Decides whether a request may run on one engine. Returns the statement to execute (for
/// MongoDB the filter JSON) or throws InvalidOperationException with the reason.
/// </summary>
public interface IQueryParser
{
    string Validate(QueryRequest request);
}

/// <summary>Read-only SQL: a statement that the engine's safety check accepts.</summary>
public abstract class SqlQueryParser : IQueryParser
{
    protected abstract bool IsSafe(string sql);

    protected virtual string Limit(string sql) => sql;

    public string Validate(QueryRequest request)
    {
        string sql = request.QueryText?.Trim() ?? string.Empty;
        if (sql.Length == 0)
            throw new InvalidOperationException("Query text is required.");
        if (!IsSafe(sql))
            throw new InvalidOperationException("Only read-only SELECT statements are allowed.");
        return Limit(sql);
    }
}

public class PostgreSqlQueryParser : SqlQueryParser
{
    protected override bool IsSafe(string sql) => PostGreSqlData.IsSafeSql(sql);
}

/// <summary>MySQL and MariaDB share the read-only rules of the PostgreSQL check, which also lists the MySQL file and sleep functions.</summary>
public class MySqlQueryParser : SqlQueryParser
{
    protected override bool IsSafe(string sql) => PostGreSqlData.IsSafeSql(sql);
}

public class OracleQueryParser : SqlQueryParser
{
    protected override bool IsSafe(string sql) => OracleData.IsSafeQuery(sql);

    protected override string Limit(string sql) => OracleData.BuildPaginationQuery(sql);
}

public class MsSqlQueryParser(IMsSqlData msSqlData) : SqlQueryParser
{
    protected override bool IsSafe(string sql) => msSqlData.IsSafeQuery(sql);
}

/// <summary>A find on one collection; the filter must be JSON that MongoData's filter check accepts.</summary>
public class MongoQueryParser : IQueryParser
{
    private const string EmptyFilter = "{}";

    public string Validate(QueryRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Database) || string.IsNullOrWhiteSpace(request.Collection))
            throw new InvalidOperationException("Database and collection are required.");

        string filter = request.Filter switch
        {
            null => EmptyFilter,
            string text => string.IsNullOrWhiteSpace(text) ? EmptyFilter : text.Trim(),
            JsonElement element => element.GetRawText(),
            var other => JsonSerializer.Serialize(other)
        };
        try
        {
            using var document = JsonDocument.Parse(filter);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("The filter must be a JSON object.");
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("The filter is not valid JSON.");
        }
        if (!MongoData.__n52971bcba71a75792dbd36ac(filter))
            throw new InvalidOperationException("The filter uses an operator that is not allowed.");
        return filter;
    }
}
