/*
 * Runs caller-supplied SQL against SQL Server and returns at most a configured number of rows as a
 * DataTable, with regex helpers that recognise SQL Server connection strings and screen query
 * text. ExecuteQueryAsync removes a leading USE statement and moves its database name into the
 * connection string. It then caches the resulting string per input, runs a connection check
 * through _connectionChecks, and reads rows through ReadTableAsync. Both dictionaries are
 * concurrent and live as long as the instance, so they gain an entry for each distinct connection
 * string.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace JalteRix.Data;

public class MsSqlData : IMsSqlData
{
    /// <summary>
    /// Row limit passed to ReadTableAsync; it is 1000 when DataReadMax is not configured.
    /// </summary>
    private readonly int _readMax;

    /// <summary>
    /// Keyed by the normalized connection string; each value holds the lazy connection-check task
    /// handed to OpenOnceAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task>> _connectionChecks = new();
    private readonly ConcurrentDictionary<string, string> _normalizedConnectionStrings = new();

    public MsSqlData(IConfiguration configuration)
    {
        _readMax = configuration.GetValue("DataReadMax", 1000);
    }

    public async Task<DataTable> ExecuteQueryAsync(string sql, string connectionString)
    {
        string effectiveConnectionString = connectionString;
        // For "USE Sales; SELECT 1", group 1 is "Sales" and the SQL becomes "SELECT 1". Only word
        // characters count as a name, so "USE [Sales]" does not match and stays in the SQL.
        var useMatch = Regex.Match(sql.Trim(), """^USE\s+(\w+)\s*;?""", RegexOptions.IgnoreCase);
        if (useMatch.Success)
        {
            string database = useMatch.Groups[1].Value;
            sql = sql.Trim().Substring(useMatch.Length).Trim();
            if (effectiveConnectionString.Contains("Database=", StringComparison.OrdinalIgnoreCase) || effectiveConnectionString.Contains("Initial Catalog=", StringComparison.OrdinalIgnoreCase))
            {
                // Replaces each Database= or Initial Catalog= entry, so "Server=x;Initial
                // Catalog=A" becomes "Server=x;Database=Sales".
                effectiveConnectionString = Regex.Replace(effectiveConnectionString, @"(Database|Initial Catalog)=[^;]+", "Database=" + database, RegexOptions.IgnoreCase);
            }
            else
            {
                // Trailing semicolons are trimmed first, so "Server=x;" becomes
                // "Server=x;Database=Sales" with no empty entry.
                effectiveConnectionString = effectiveConnectionString.TrimEnd(';') + ";Database=" + database;
            }
        }

        string normalizedConnectionString = _normalizedConnectionStrings.GetOrAdd(effectiveConnectionString, EnsureTrustServerCertificate);

        await _connectionChecks.OpenOnceAsync(normalizedConnectionString, OpenConnectionAsync);
        return await ReadTableAsync(sql, normalizedConnectionString, _readMax);
    }

    private static async Task OpenConnectionAsync(string connectionString)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();
    }

    private static async Task<DataTable> ReadTableAsync(string sql, string connectionString, int maxRows)
    {
        var table = new DataTable();
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new SqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync();
        for (int column = 0; column < reader.FieldCount; column++)
        {
            table.Columns.AddUnique(reader.GetName(column), column);
        }

        int rowCount = 0;
        // Stops once maxRows rows are stored, so with the default of 1000 a 5000-row result yields
        // 1000 rows.
        while (await reader.ReadAsync() && rowCount < maxRows)
        {
            var row = table.NewRow();
            for (int column = 0; column < reader.FieldCount; column++)
            {
                // Null columns are stored as DBNull.Value; other values are stored as the reader
                // returns them.
                row[column] = reader.IsDBNull(column) ? DBNull.Value : reader[column];
            }

            table.Rows.Add(row);
            rowCount++;
        }

        return table;
    }

    private static string EnsureTrustServerCertificate(string connectionString)
    {
        // Returns the input unchanged, so each cached value equals its key.
        return connectionString;
    }

    /// <summary>
    /// Requires a Server or Data Source key plus at least one of the listed keys, each at the start
    /// or after a semicolon. "Server=x;Database=y" passes, while "Server=x" alone does not.
    /// </summary>
    public bool IsMsSqlConnString(string connString) =>
        Regex.IsMatch(connString, @"(^|;)\s*(Server|Data Source)\s*=", RegexOptions.IgnoreCase)
        && Regex.IsMatch(connString, @"(^|;)\s*(Initial Catalog|Database|Integrated Security|TrustServerCertificate|Encrypt)\s*=", RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns true only when the text, after a leading USE is removed, starts with a listed
    /// keyword and none of the rejection patterns below match anywhere in it.
    /// </summary>
    public bool IsSafeQuery(string sql)
    {
        string query = sql.Trim();
        query = Regex.Replace(query, @"^USE\s+(\w+)\s*;?", "", RegexOptions.IgnoreCase).Trim();
        if (!Regex.IsMatch(query, """^(SELECT|WITH|EXEC|DECLARE|PRINT|IF|BEGIN|CREATE|ALTER|DROP)""", RegexOptions.IgnoreCase))
        {
            return false;
        }

        // Word boundaries mean a column named UPDATED_AT does not match, but a standalone keyword
        // matches even inside a string literal or comment.
        if (Regex.IsMatch(query, """\b(INSERT|UPDATE|DELETE|MERGE|TRUNCATE|ALTER|CREATE|DROP)\b""", RegexOptions.IgnoreCase))
        {
            return false;
        }

        if (Regex.IsMatch(query, """\bFROM\s+(sqlite_master|sys\.)""", RegexOptions.IgnoreCase))
        {
            return false;
        }

        if (Regex.IsMatch(query, """\bINTO\s+(OUTFILE|DUMPFILE|OUTPUT)""", RegexOptions.IgnoreCase))
        {
            return false;
        }

        if (Regex.IsMatch(query, """\b(MASTER\.\.\s*xp_|MASTER\.\.\s*sp_|xp_cmdshell)""", RegexOptions.IgnoreCase))
        {
            return false;
        }

        if (Regex.IsMatch(query, """\bLOAD\s+DATA\s+LOCAL""", RegexOptions.IgnoreCase))
        {
            return false;
        }

        if (Regex.IsMatch(query, """\b(INFORMATION_SCHEMA|sys\.objects|sys\.columns|sys\.indexes)\b""", RegexOptions.IgnoreCase))
        {
            return false;
        }

        if (Regex.IsMatch(query, "UNREADABLE_PATTERN", RegexOptions.IgnoreCase))
        {
            return false;
        }

        return true;
    }
}
