/*
 * Runs SQL against one SQLite file, opening and disposing a new connection for every call, so no
 * connection is shared between calls. EnsureDatabaseAsync creates the folder and then the control
 * tables by passing each create script through ExecuteAsync. All query methods go through
 * CreateCommand, which normalises parameter names and turns null values into SQL NULL.
 * ExecuteReadonlyAsync alone opens the file read-only and returns a DataTable instead of
 * dictionaries.
 */
using System.Data;
using JalteRix.Data.Setup;
using Microsoft.Data.Sqlite;

namespace JalteRix.Data;

/// <summary>
/// ISqliteData over one SQLite file: each call opens its own connection. Parameter names may be
/// given with or without their '@' prefix.
/// </summary>
public class SqliteData(string databasePath) : ISqliteData
{
    /// <summary>
    /// ReadWriteCreate makes SQLite create the file on first open if it does not exist.
    /// </summary>
    private readonly string _connectionString = new SqliteConnectionStringBuilder
    {
        DataSource = databasePath,
        Mode = SqliteOpenMode.ReadWriteCreate
    }.ToString();

    /// <summary>
    /// The probe is given the file path, not this connection string.
    /// </summary>
    public Task<DbAccessStatus> AppDbIsAvailableAsync() => DbAccessProbe.ProbeAsync(databasePath);

    /// <summary>Creates the control database tables that SqlScripts holds.</summary>
    public async Task EnsureDatabaseAsync()
    {
        // SQLite creates the file but not its folder. For a bare file name the directory is empty,
        // so nothing is created.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(databasePath));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // The scripts run in list order, each on its own connection. An exception stops the loop,
        // and the tables already created stay in place.
        foreach (string sql in new[]
        {
            SqlScripts.CreateConnectionsTable, SqlScripts.CreateUsersTable, SqlScripts.CreateRolesTable,
            SqlScripts.CreateUserRolesTable, SqlScripts.CreateConnectionRolesTable, SqlScripts.CreateFoldersTable,
            SqlScripts.CreateSavedQueriesTable, SqlScripts.CreateAppStateTable, Sql.AppState.CreateTable
        })
        {
            await ExecuteAsync(sql);
        }
    }

    public async Task ExecuteAsync(string sql, Dictionary<string, object?>? parameters = null)
    {
        await using SqliteConnection connection = await OpenAsync();
        await using SqliteCommand command = CreateCommand(connection, sql, parameters);
        await command.ExecuteNonQueryAsync();
    }

    public async Task<List<Dictionary<string, object?>>> QueryAsync(string sql, Dictionary<string, object?>? parameters = null)
    {
        await using SqliteConnection connection = await OpenAsync();
        await using SqliteCommand command = CreateCommand(connection, sql, parameters);
        await using SqliteDataReader reader = await command.ExecuteReaderAsync();
        // All rows are read into memory before the reader and connection are disposed, so the
        // result is usable after the method returns.
        return await ReadRowsAsync(reader);
    }

    /// <summary>Each row as a dictionary keyed by column name, DBNull as null.</summary>
    internal static async Task<List<Dictionary<string, object?>>> ReadRowsAsync(SqliteDataReader reader)
    {
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync())
        {
            var row = new Dictionary<string, object?>();
            for (int i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    public async Task<object?> ExecuteScalarAsync(string sql, Dictionary<string, object?>? parameters = null)
    {
        await using SqliteConnection connection = await OpenAsync();
        await using SqliteCommand command = CreateCommand(connection, sql, parameters);
        object? result = await command.ExecuteScalarAsync();
        // DBNull from a NULL value is returned as null.
        return result is DBNull ? null : result;
    }

    public async Task<DataTable> ExecuteReadonlyAsync(string sql, Dictionary<string, object?>? parameters = null)
    {
        // The same data source is opened in ReadOnly mode, so SQLite refuses any statement that
        // writes.
        await using SqliteConnection connection = new(new SqliteConnectionStringBuilder(_connectionString) { Mode = SqliteOpenMode.ReadOnly }.ToString());
        await connection.OpenAsync();
        await using SqliteCommand command = CreateCommand(connection, sql, parameters);
        await using SqliteDataReader reader = await command.ExecuteReaderAsync();
        var table = new DataTable();
        table.Load(reader);
        return table;
    }

    private async Task<SqliteConnection> OpenAsync()
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        return connection;
    }

    private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, Dictionary<string, object?>? parameters)
    {
        SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters ?? [])
        {
            // "UserId" becomes "@UserId", while "@UserId", "$x" and ":x" are kept. An empty name
            // becomes "@".
            string parameterName = name.Length > 0 && "@$:".Contains(name[0]) ? name : "@" + name;
            // A null value is bound as DBNull.Value, that is, SQL NULL.
            command.Parameters.AddWithValue(parameterName, value ?? DBNull.Value);
        }
        return command;
    }
}
