/*
 * Records audit entries in a SQLite table and reads them back with optional filters and paging.
 * The constructor creates the table once. InsertAsync and the two query methods each open and
 * dispose their own connection, so no connection is shared between calls. The count and page
 * queries both get their WHERE text from BuildWhere, which binds parameters to the command as it
 * builds the clauses. Availability is checked separately by probing the raw database path.
 */
using DbUtil.Entities;
using Microsoft.Data.Sqlite;

namespace JalteRix.Data;

/// <summary>
/// SQLite-backed audit log. Each entry is one INSERT.
/// </summary>
public class AuditData : IAuditData
{
    private readonly string _databasePath;
    private readonly string _connectionString;
    /// <summary>
    /// Set only in the constructor, and stays null when table creation succeeded.
    /// </summary>
    private readonly Exception? _startupException;

    public AuditData(string databasePath)
    {
        _databasePath = databasePath;
        // _connectionString is built from prefix, folder and path. _databasePath keeps the raw
        // path for the access probe.
        _connectionString = $"{AppConstants.ConnectionPrefix}{AppConstants.JalteRixDataFolder}{databasePath}";
        try
        {
            EnsureTable();
        }
        catch (Exception ex)
        {
            // The constructor never throws. A failure to create the table is kept here and exposed
            // through lastDbException, and later calls still try to open their own connections.
            _startupException = ex;
        }
    }

    /// <summary>
    /// Reports only the startup failure; exceptions from later inserts or queries reach their
    /// callers and are not stored here.
    /// </summary>
    public Exception? lastDbException => _startupException;

    /// <summary>
    /// Runs synchronously from the constructor, so a slow or failing open delays or fails
    /// construction-time setup rather than the first insert.
    /// </summary>
    private void EnsureTable()
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = AppConstants.SqlCreateAuditTable;
        cmd.ExecuteNonQuery();
    }

    public async Task InsertAsync(AuditEntry entry)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = AppConstants.SqlInsertAudit;
        cmd.Parameters.AddWithValue("@UserId",         entry.UserId);
        cmd.Parameters.AddWithValue("@UserEmail",      entry.UserEmail);
        cmd.Parameters.AddWithValue("@ConnectionId",   entry.ConnectionId);
        cmd.Parameters.AddWithValue("@ConnectionName", entry.ConnectionName);
        cmd.Parameters.AddWithValue("@QueryText",      entry.QueryText);
        cmd.Parameters.AddWithValue("@RowsReturned",   entry.RowsReturned);
        cmd.Parameters.AddWithValue("@DurationMs",     entry.DurationMs);
        cmd.Parameters.AddWithValue("@Status",         entry.Status);
        // RejectionReason and IpAddress may be null; the cast to object lets ?? substitute
        // DBNull.Value, so the column stores SQL NULL.
        cmd.Parameters.AddWithValue("@RejectionReason", (object?)entry.RejectionReason ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@IpAddress",      (object?)entry.IpAddress      ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<int> GetLogsCountAsync(
        string?  userEmail,
        string?  connectionId,
        string?  status,
        string?  fromUtc,
        string?  toUtc,
        string?  search       = null)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd  = conn.CreateCommand();
        // BuildWhere adds its parameters to this same command, so it must run on the command that
        // executes. GetLogsCountAsync and GetLogsAsync share it so that totals match the filtered
        // pages.
        var where = BuildWhere(cmd, userEmail, connectionId, status, fromUtc, toUtc, search);
        cmd.CommandText = $"{AppConstants.SqlCountAuditBase}{where}{AppConstants.SqlLimitOne}";
        var result = await cmd.ExecuteScalarAsync();
        // Convert.ToInt32 turns a null scalar into 0.
        return Convert.ToInt32(result);
    }

    public async Task<List<Dictionary<string, object?>>> GetLogsAsync(
        string?  userEmail,
        string?  connectionId,
        string?  status,
        string?  fromUtc,
        string?  toUtc,
        int      limit,
        int      offset,
        string?  search       = null)
    {
        await using var conn = new SqliteConnection(_connectionString);
        await conn.OpenAsync();
        await using var cmd  = conn.CreateCommand();

        var where = BuildWhere(cmd, userEmail, connectionId, status, fromUtc, toUtc, search);
        cmd.CommandText = $"{AppConstants.SqlPagedAuditBase}{where}" +
                          $"{AppConstants.SqlPagedAuditOrderBy}";
        // Limit and offset are bound after the filter parameters and are passed through as given,
        // with no range check here.
        cmd.Parameters.AddWithValue(AppConstants.SqlParamLimit,  limit);
        cmd.Parameters.AddWithValue(AppConstants.SqlParamOffset, offset);

        await using var r = await cmd.ExecuteReaderAsync();
        // The rows are fully read into dictionaries before the reader, command and connection are
        // disposed at the end of this method.
        return await SqliteData.ReadRowsAsync(r);
    }

    // Build the shared WHERE clauses (adds params to cmd)
    private static string BuildWhere(
        SqliteCommand cmd,
        string? userEmail,
        string? connectionId,
        string? status,
        string? fromUtc,
        string? toUtc,
        string? search = null)
    {
        // A filter that is null, empty or whitespace adds neither a clause nor a parameter. For
        // example, userEmail "a@x" with status "  " yields one clause and only the @userEmail
        // parameter.
        var clauses = new List<string>();

        if (!string.IsNullOrWhiteSpace(userEmail))
        {
            clauses.Add(AppConstants.SqlClauseUserEmail);
            cmd.Parameters.AddWithValue("@userEmail", userEmail);
        }
        if (!string.IsNullOrWhiteSpace(connectionId))
        {
            clauses.Add(AppConstants.SqlClauseConnectionId);
            cmd.Parameters.AddWithValue("@connectionId", connectionId);
        }
        if (!string.IsNullOrWhiteSpace(status))
        {
            clauses.Add(AppConstants.SqlClauseStatus);
            cmd.Parameters.AddWithValue("@status", status);
        }
        if (!string.IsNullOrWhiteSpace(fromUtc))
        {
            clauses.Add(AppConstants.SqlClauseFromDate);
            cmd.Parameters.AddWithValue("@fromUtc", fromUtc);
        }
        if (!string.IsNullOrWhiteSpace(toUtc))
        {
            clauses.Add(AppConstants.SqlClauseToDate);
            cmd.Parameters.AddWithValue("@toUtc", toUtc);
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            clauses.Add(AppConstants.SqlClauseSearch);
            // The search text is wrapped in the wildcard constant on both sides, so it matches
            // anywhere inside the searched column rather than the whole value.
            cmd.Parameters.AddWithValue("@search", $"{AppConstants.SqlSearchWildcard}{search}{AppConstants.SqlSearchWildcard}");
        }

        // With no clauses the empty constant is returned; otherwise the WHERE prefix is followed
        // by the clauses joined with the operator constant, in the fixed order above.
        return clauses.Count == 0
            ? AppConstants.SqlWhereEmpty
            : AppConstants.SqlWhereClause + string.Join(AppConstants.SqlWhereOperator, clauses);
    }

    /// <summary>
    /// Probes the raw path kept in _databasePath, not the connection string, and opens no
    /// connection in this class.
    /// </summary>
    public Task<DbAccessStatus> LoggingDbIsAvailableAsync() =>
        DbAccessProbe.ProbeAsync(_databasePath);
}
