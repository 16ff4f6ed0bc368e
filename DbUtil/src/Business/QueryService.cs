/*
 * Validates read queries against saved connections and runs them. Both public methods first call
 * PrepareAsync, which loads the connection, checks access and picks the IQueryParser for its
 * ConnectionType. Validate then only reports the parser's verdict. Execute runs the validated
 * statement through RunAsync under a timeout and records the outcome, row count and duration in an
 * AuditEntry.
 */
using System.Data;
using System.Diagnostics;
using DbUtil.Entities;
using DbUtil.Entities.enums;
using DbUtil.Entities.Responses;
using JalteRix.Business.Parsers;
using JalteRix.Data;

namespace JalteRix.Business;

public interface IQueryService
{
    Task<QueryValidationResult> Validate(string connectionId, string? userId, bool isAdmin, QueryRequest request);
    Task<DataTable> Execute(string connectionId, string? userId, bool isAdmin, QueryRequest request, string userEmail, string? ipAddress);
}

/// <summary>
/// Checks access and the engine's parser, runs the statement through the engine's data class
/// within the connection's timeout, and audits every attempt.
/// </summary>
public class QueryService(IConnectionsSetupData connections, IReadOnlyDictionary<ConnectionType, IQueryParser> parsers,
    IPostGreSqlData pg, IMySqlData mysql, IMsSqlData mssql, IOracleData oracle, IMongoData mongo, IAuditService audit) : IQueryService
{
    public async Task<QueryValidationResult> Validate(string connectionId, string? userId, bool isAdmin, QueryRequest request)
    {
        // Only these four exception types become an invalid result. Any other error propagates,
        // and nothing on this path is audited.
        try
        {
            var (_, parser) = await PrepareAsync(connectionId, userId, isAdmin);
            parser.Validate(request);
            return new QueryValidationResult { Valid = true };
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or KeyNotFoundException or NotSupportedException)
        {
            return new QueryValidationResult { Valid = false, Error = ex.Message };
        }
    }

    public async Task<DataTable> Execute(string connectionId, string? userId, bool isAdmin, QueryRequest request, string userEmail, string? ipAddress)
    {
        // Failures here, such as a missing connection or denied access, throw before the audit
        // entry exists, so they are not audited.
        var (connection, parser) = await PrepareAsync(connectionId, userId, isAdmin);
        // The audited text falls back to the filter's ToString when no query text is sent.
        var entry = new AuditEntry
        {
            UserId = userId, UserEmail = userEmail, ConnectionId = connectionId, ConnectionName = connection.Name,
            QueryText = request.QueryText ?? request.Filter?.ToString(), IpAddress = ipAddress
        };
        var watch = Stopwatch.StartNew();
        try
        {
            string statement;
            try
            {
                statement = parser.Validate(request);
            }
            catch (InvalidOperationException ex)
            {
                // Setting Status before rethrowing makes the outer filter skip this exception, so
                // the entry stays "Rejected".
                entry.Status = "Rejected";
                entry.RejectionReason = ex.Message;
                throw;
            }
            // A connection timeout of zero or less means 30 seconds; unlike the connection test,
            // there is no upper bound.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(connection.TimeoutSeconds > 0 ? connection.TimeoutSeconds : 30));
            DataTable table = await RunAsync(connection, statement, request, cts.Token).WaitAsync(cts.Token);
            entry.Status = "Success";
            entry.RowsReturned = table.Rows.Count;
            return table;
        }
        catch (Exception ex) when (entry.Status == null)
        {
            // Cancellation from the timeout, including the TaskCanceledException thrown by
            // WaitAsync, is recorded as "Timeout", and every other failure as "Error".
            entry.Status = ex is OperationCanceledException ? "Timeout" : "Error";
            entry.RejectionReason = ex.Message;
            throw;
        }
        finally
        {
            // Runs after success, rejection and error alike, and the duration covers both
            // validation and execution. AuditService logs a failed write instead of throwing, so a
            // failed audit does not replace the query's result or exception.
            entry.DurationMs = watch.ElapsedMilliseconds;
            await audit.LogAsync(entry);
        }
    }

    private async Task<(ConnectionRecord Connection, IQueryParser Parser)> PrepareAsync(string connectionId, string? userId, bool isAdmin)
    {
        ConnectionRecord? connection = await connections.GetByIdAsync(connectionId);
        if (connection == null)
            throw new KeyNotFoundException("Connection not found.");
        // Admins skip the access check, and a non-admin with no user id is refused without a
        // lookup.
        if (!isAdmin && (userId == null || !await connections.HasAccessAsync(connectionId, userId)))
            throw new UnauthorizedAccessException("You do not have access to this connection.");
        if (!parsers.TryGetValue(connection.Type, out var parser))
            throw new NotSupportedException($"Queries are not supported for {connection.Type} connections.");
        return (connection, parser);
    }

    /// <summary>
    /// MongoDB runs the validated filter on request.Database and request.Collection. The
    /// null-forgiving operators rely on MongoQueryParser having already required both to be
    /// non-blank.
    /// </summary>
    private Task<DataTable> RunAsync(ConnectionRecord connection, string statement, QueryRequest request, CancellationToken ct) =>
        connection.Type switch
        {
            ConnectionType.PostgreSql => pg.ExecuteQueryAsync(statement, connection.ConnString, ct),
            ConnectionType.MySql or ConnectionType.MariaDb => mysql.ExecuteQueryAsync(statement, connection.ConnString, ct),
            ConnectionType.MsSql => mssql.ExecuteQueryAsync(statement, connection.ConnString),
            ConnectionType.Oracle => oracle.ExecuteQueryAsync(statement, connection.ConnString, ct),
            ConnectionType.MongoDb => mongo.GetStructureAsync(request.Database!, request.Collection!, statement, connection.ConnString, ct),
            _ => throw new NotSupportedException($"Queries are not supported for {connection.Type} connections.")
        };
}
