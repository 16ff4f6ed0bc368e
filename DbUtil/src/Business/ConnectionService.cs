/*
 * Passes saved-connection operations straight through to IConnectionsSetupData and tests a
 * connection by running a trivial probe on the target engine. Listing, details, create, update,
 * delete, credential updates and export are each a single forwarding call. Only
 * TestConnectionAsync picks an engine data class by ConnectionType and bounds the probe with a
 * timeout. Duplicating makes the same call as creating, so the request must already carry the
 * copied settings.
 */
using DbUtil.Entities;
using DbUtil.Entities.enums;
using JalteRix.Data;

namespace JalteRix.Business;

public interface IConnectionService
{
    Task<List<Dictionary<string, object?>>> GetAllConnectionsAsync();
    Task<List<Dictionary<string, object?>>> GetAllConnectionsAsync(string userId);
    Task<SetupMetaData?> GetSetupMetaDataAsync();
    Task<Dictionary<string, object?>?> GetConnectionDetailsAsync(string connectionId);
    Task TestConnectionAsync(ConnectionRequest request);
    Task<string> CreateConnectionAsync(ConnectionRequest request, string? userId);
    Task UpdateConnectionAsync(string connectionId, ConnectionRequest request);
    Task<ConnectionRecord?> GetConnectionByIdAsync(string connectionId);
    Task<string> DuplicateConnectionAsync(ConnectionRequest request, string? userId);
    Task DeleteConnectionAsync(string connectionId);
    Task SetCredentialsAsync(string connectionId, string connString, string? connectionFields);
    Task<List<Dictionary<string, object?>>> GetAllConnectionsForExportAsync();
}

/// <summary>
/// Saved connections over ConnectionsSetupData, which keeps connection strings encrypted; the
/// connection test opens the target through the engine's data class.
/// </summary>
public class ConnectionService(IConnectionsSetupData connections, IPostGreSqlData pg, IMySqlData mysql,
    IMsSqlData mssql, IOracleData oracle, IMongoData mongo, IRedisData redis) : IConnectionService
{
    private const string ProbeSql = "SELECT 1";

    public Task<List<Dictionary<string, object?>>> GetAllConnectionsAsync() => connections.GetAllAsync();

    public Task<List<Dictionary<string, object?>>> GetAllConnectionsAsync(string userId) => connections.GetAllForUserAsync(userId);

    public Task<SetupMetaData?> GetSetupMetaDataAsync() => connections.GetSetupMetaDataAsync();

    public async Task<Dictionary<string, object?>?> GetConnectionDetailsAsync(string connectionId) =>
        await connections.GetFlatByIdAsync(connectionId);

    public async Task TestConnectionAsync(ConnectionRequest request)
    {
        string conn = request.ConnString;
        // Uses the request's timeout only when it is 1 to 120 seconds, otherwise 30. For example,
        // 45 stays 45, while 0 and 300 both become 30.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(request.TimeoutSeconds is > 0 and <= 120 ? request.TimeoutSeconds : 30));
        Task test = request.Type switch
        {
            ConnectionType.PostgreSql => pg.ExecuteQueryAsync(ProbeSql, conn, cts.Token),
            ConnectionType.MySql or ConnectionType.MariaDb => mysql.ExecuteQueryAsync(ProbeSql, conn, cts.Token),
            ConnectionType.MsSql => mssql.ExecuteQueryAsync(ProbeSql, conn),
            ConnectionType.Oracle => oracle.ExecuteQueryAsync(ProbeSql + " FROM DUAL", conn, cts.Token),
            ConnectionType.MongoDb => mongo.GetDatabasesAsync(conn),
            ConnectionType.Redis => redis.PingAsync(conn),
            _ => throw new NotSupportedException($"Connection type {request.Type} is not supported.")
        };
        // WaitAsync throws OperationCanceledException once the token fires, even if the engine
        // call ignores the token. That call is not stopped; it is only no longer awaited.
        await test.WaitAsync(cts.Token);
    }

    /// <summary>
    /// A null user id is passed on as an empty string.
    /// </summary>
    public Task<string> CreateConnectionAsync(ConnectionRequest request, string? userId) =>
        connections.InsertAsync(request, userId ?? string.Empty);

    public Task UpdateConnectionAsync(string connectionId, ConnectionRequest request) =>
        connections.UpdateAsync(connectionId, request);

    public async Task<ConnectionRecord?> GetConnectionByIdAsync(string connectionId) =>
        await connections.GetByIdAsync(connectionId);

    public Task<string> DuplicateConnectionAsync(ConnectionRequest request, string? userId) =>
        CreateConnectionAsync(request, userId);

    public Task DeleteConnectionAsync(string connectionId) => connections.DeleteAsync(connectionId);

    public Task SetCredentialsAsync(string connectionId, string connString, string? connectionFields) =>
        connections.UpdateConnStringAsync(connectionId, connString, connectionFields);

    public Task<List<Dictionary<string, object?>>> GetAllConnectionsForExportAsync() => connections.GetAllFlatAsync();
}
