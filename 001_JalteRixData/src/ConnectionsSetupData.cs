using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DbUtil.Entities;
using DbUtil.Entities.enums;
using JalteRix.Data.Constants;
using JalteRix.Data.Stores.ConnectionsSetup;

namespace JalteRix.Data;

public class ConnectionsSetupData(ISqliteData sqlite, IEncryptionService encryption) : IConnectionsSetupData
{
    private readonly ISqliteData _sqlite = sqlite;
    private readonly IEncryptionService _encryption = encryption;

    // -------------------------------------------------------------------------
    // Setup Data
    // -------------------------------------------------------------------------

    public Task<SetupMetaData> GetSetupMetaData()
    {
        var metaData = new SetupMetaData
        {
            SupportedConnectionTypes = []
        };

        foreach (ConnectionType type in Enum.GetValues<ConnectionType>())
        {
            metaData.SupportedConnectionTypes.Add($"{type} = {(int)type}");
        }

        return Task.FromResult(metaData);
    }

    // -------------------------------------------------------------------------
    // Connection CRUD
    // -------------------------------------------------------------------------

    public async Task<string> AddConnection(ConnectionRequest connection, string createdBy)
    {
        string connectionId = Guid.NewGuid().ToString();

        var param = new Dictionary<string, object?>
        {
            ["@ConnectionId"] = connectionId,
            ["@Name"] = connection.Name,
            ["@Type"] = (int)connection.Type,
            ["@ConnString"] = _encryption.EncryptData(connection.ConnString),
            ["@ConnectionFields"] = connection.ConnectionFields,
            ["@Description"] = connection.Description,
            ["@Environment"] = connection.Environment,
            ["@FolderId"] = connection.FolderId,
            ["@TimeoutSeconds"] = connection.TimeoutSeconds,
            ["@MaxRows"] = connection.MaxRows,
            ["@NeedsPassword"] = connection.NeedsPassword ? 1 : 0,
            ["@CreatedBy"] = createdBy
        };

        await _sqlite.ExecuteNonQueryAsync(SqlQueries.InsertConnection, param);

        return connectionId;
    }

    public async Task<string> AddConnectionWithEncryption(ConnectionRequest connection, string createdBy)
    {
        string connectionId = Guid.NewGuid().ToString();

        var param = new Dictionary<string, object?>
        {
            ["@ConnectionId"] = connectionId,
            ["@Name"] = connection.Name,
            ["@Type"] = (int)connection.Type,
            ["@ConnString"] = connection.ConnString,
            ["@ConnectionFields"] = connection.ConnectionFields,
            ["@Description"] = connection.Description,
            ["@Environment"] = connection.Environment,
            ["@FolderId"] = connection.FolderId,
            ["@TimeoutSeconds"] = connection.TimeoutSeconds,
            ["@MaxRows"] = connection.MaxRows,
            ["@NeedsPassword"] = connection.NeedsPassword ? 1 : 0,
            ["@CreatedBy"] = createdBy
        };

        await _sqlite.ExecuteNonQueryAsync(SqlQueries.InsertConnection, param);

        return connectionId;
    }

    public async Task UpdateConnection(string connectionId, ConnectionRequest connection)
    {
        string connString = string.IsNullOrWhiteSpace(connection.ConnString)
            ? connection.ConnString
            : _encryption.EncryptData(connection.ConnString);

        var param = new Dictionary<string, object?>
        {
            ["@ConnectionId"] = connectionId,
            ["@Name"] = connection.Name,
            ["@Type"] = (int)connection.Type,
            ["@ConnString"] = connString,
            ["@ConnectionFields"] = connection.ConnectionFields,
            ["@Description"] = connection.Description,
            ["@Environment"] = connection.Environment,
            ["@FolderId"] = connection.FolderId,
            ["@TimeoutSeconds"] = connection.TimeoutSeconds,
            ["@MaxRows"] = connection.MaxRows,
            ["@IsActive"] = 1
        };

        await _sqlite.ExecuteNonQueryAsync(SqlQueries.UpdateConnection, param);
    }

    public async Task UpdateConnectionString(string connectionId, string connString, string connectionFields)
    {
        var param = new Dictionary<string, object?>
        {
            ["@ConnectionId"] = connectionId,
            ["@ConnString"] = _encryption.EncryptData(connString),
            ["@ConnectionFields"] = connectionFields
        };

        await _sqlite.ExecuteNonQueryAsync(SqlQueries.UpdateConnectionString, param);
    }

    public async Task DeleteConnection(string connectionId)
    {
        var param = new Dictionary<string, object?> { ["@ConnectionId"] = connectionId };
        await _sqlite.ExecuteNonQueryAsync(SqlQueries.DeleteConnection, param);
    }

    public Task<List<Dictionary<string, object>>> GetAllConnections()
    {
        return _sqlite.ExecuteDictionaryQueryAsync(SqlQueries.SelectAllConnections, null);
    }

    public async Task<List<Dictionary<string, object>>?> GetConnections()
    {
        List<Dictionary<string, object>> connections = await _sqlite.ExecuteDictionaryQueryAsync(SqlQueries.SelectConnections, null);

        foreach (Dictionary<string, object> connection in connections)
        {
            string encryptedValue = connection["conn_string"]?.ToString() ?? string.Empty;
            connection["conn_string"] = _encryption.DecryptData(encryptedValue);
        }

        return connections;
    }

    public Task<List<Dictionary<string, object>>> GetConnectionsByFolder(string folderId)
    {
        var param = new Dictionary<string, object?> { ["@FolderId"] = folderId };
        return _sqlite.ExecuteDictionaryQueryAsync(SqlQueries.SelectConnectionsByFolder, param);
    }

    public async Task<ConnectionRecord?> GetConnectionById(string connectionId)
    {
        var param = new Dictionary<string, object?> { ["@ConnectionId"] = connectionId };
        List<Dictionary<string, object>> rows = await _sqlite.ExecuteDictionaryQueryAsync(SqlQueries.SelectConnection, param);

        if (rows.Count == 0) return null;

        return MapRowToConnectionRecord(rows[0]);
    }

    public async Task<ConnectionRecord?> GetConnectionForExecution(string connectionId)
    {
        var param = new Dictionary<string, object?> { ["@ConnectionId"] = connectionId };
        List<Dictionary<string, object>> rows = await _sqlite.ExecuteDictionaryQueryAsync(SqlQueries.SelectConnectionForExecution, param);

        if (rows.Count == 0) return null;

        Dictionary<string, object> row = rows[0];
        string encryptedConnString = row["conn_string"]?.ToString() ?? string.Empty;
        bool needsPassword = row.ContainsKey("needs_password") && Convert.ToInt32(row["needs_password"] ?? 0) == 1;

        return new ConnectionRecord
        {
            ConnectionId = row["connection_id"]?.ToString() ?? string.Empty,
            Name = row["name"]?.ToString() ?? string.Empty,
            Type = (ConnectionType)Convert.ToInt32(row["type"]),
            ConnString = string.IsNullOrEmpty(encryptedConnString) ? string.Empty : _encryption.DecryptData(encryptedConnString),
            TimeoutSeconds = Convert.ToInt32(row["timeout_seconds"]),
            MaxRows = Convert.ToInt32(row["max_rows"]),
            NeedsPassword = needsPassword
        };
    }

    /// <summary>
    /// Returns a connection row whose connection string has the password removed;
    /// the stored encrypted connection string is kept under a separate key.
    /// </summary>
    public async Task<Dictionary<string, object>?> GetConnectionSanitized(string connectionId)
    {
        var param = new Dictionary<string, object?> { ["@ConnectionId"] = connectionId };
        List<Dictionary<string, object>> rows = await _sqlite.ExecuteDictionaryQueryAsync(SqlQueries.SelectConnectionDetails, param);

        if (rows.Count == 0) return null;

        Dictionary<string, object> row = rows[0];
        string encryptedConnString = row["conn_string"]?.ToString() ?? string.Empty;

        string decryptedConnString = _encryption.DecryptData(encryptedConnString);
        string connStrWithoutPassword = RemovePasswordFromConnectionString(decryptedConnString);

        return new Dictionary<string, object>(row)
        {
            ["conn_string"] = connStrWithoutPassword,
            ["conn_string_encrypted"] = encryptedConnString
        };
    }

    public async Task<bool> ConnectionExists(string folderId, string connectionId)
    {
        var param = new Dictionary<string, object?> { ["@FolderId"] = folderId, ["@ConnectionId"] = connectionId };
        List<Dictionary<string, object>> result = await _sqlite.ExecuteDictionaryQueryAsync(SqlQueries.CheckConnectionExists, param);

        if (result.Count == 0) return false;

        return Convert.ToInt32(result[0].Values.First()) > 0;
    }

    // -------------------------------------------------------------------------
    // Encryption utilities
    // -------------------------------------------------------------------------

    public async Task EncryptAndUpdateConnectionStrings()
    {
        List<Dictionary<string, object>> connections = await _sqlite.ExecuteDictionaryQueryAsync(SqlQueries.SelectConnectionsForMigration, null);

        foreach (Dictionary<string, object> connection in connections)
        {
            string connString = connection["conn_string"]?.ToString() ?? "";
            string connId = connection["connection_id"]?.ToString() ?? "";
            string? connectionFields = connection["connection_fields"]?.ToString();
            int connectionType = Convert.ToInt32(connection["type"]);

            if (!string.IsNullOrEmpty(connString) && !_encryption.IsDataEncrypted(connString))
            {
                string encryptedValue = _encryption.EncryptData(connString);

                var param = new Dictionary<string, object?>
                {
                    ["@ConnectionId"] = connId,
                    ["@ConnString"] = encryptedValue
                };

                await _sqlite.ExecuteNonQueryAsync(SqlQueries.UpdateConnectionEncryption, param);
                connString = encryptedValue;
            }
            else if (!string.IsNullOrEmpty(connString) && !_encryption.IsEncryptedWithCurrentKey(connString))
            {
                try
                {
                    string reEncryptedValue = _encryption.EncryptData(_encryption.DecryptData(connString));

                    var param = new Dictionary<string, object?>
                    {
                        ["@ConnectionId"] = connId,
                        ["@ConnString"] = reEncryptedValue
                    };

                    await _sqlite.ExecuteNonQueryAsync(SqlQueries.UpdateConnectionEncryption, param);
                    connString = reEncryptedValue;
                }
                catch
                {
                    // The stored value stays as it is when it cannot be re-encrypted.
                }
            }

            if (!string.IsNullOrEmpty(connectionFields) && connectionFields != "{}")
                continue;

            string decryptedConnString;
            try
            {
                decryptedConnString = _encryption.DecryptData(connString);
            }
            catch
            {
                continue;
            }

            Dictionary<string, string>? parsed = ParseLegacyConnectionString(decryptedConnString, connectionType);
            if (parsed == null)
                continue;

            var fieldsParam = new Dictionary<string, object?>
            {
                ["@ConnectionId"] = connId,
                ["@ConnectionFields"] = System.Text.Json.JsonSerializer.Serialize(parsed)
            };

            await _sqlite.ExecuteNonQueryAsync(SqlQueries.UpdateConnectionFields, fieldsParam);
        }
    }

    // -------------------------------------------------------------------------
    // Private helpers
    // -------------------------------------------------------------------------

    private ConnectionRecord MapRowToConnectionRecord(Dictionary<string, object> row)
    {
        string encryptedConnString = row["conn_string"]?.ToString() ?? string.Empty;

        return new ConnectionRecord
        {
            ConnectionId = row["connection_id"]?.ToString() ?? string.Empty,
            Name = row["name"]?.ToString() ?? string.Empty,
            Type = (ConnectionType)Convert.ToInt32(row["type"]),
            ConnString = _encryption.DecryptData(encryptedConnString),
            Description = row["description"]?.ToString(),
            Environment = row["environment"]?.ToString() ?? "Dev",
            TimeoutSeconds = Convert.ToInt32(row["timeout_seconds"]),
            MaxRows = Convert.ToInt32(row["max_rows"]),
            IsActive = Convert.ToInt32(row["is_active"]) == 1,
            CreatedBy = row["created_by"]?.ToString(),
            CreatedAt = row["created_at"]?.ToString() ?? string.Empty,
            UpdatedAt = row["updated_at"]?.ToString() ?? string.Empty
        };
    }

    /// <summary>
    /// Removes the password field from a decrypted connection string so callers
    /// receive connection details without plaintext credentials.
    /// </summary>
    private static string RemovePasswordFromConnectionString(string decryptedConnString)
    {
        string result = Regex.Replace(decryptedConnString, @"[Pp]assword=[^;]*;?", "");
        result = Regex.Replace(result, @":[^:@]*@", ":***@");
        return result;
    }

    private static Dictionary<string, string>? ParseLegacyConnectionString(string connString, int connectionType)
    {
        if (string.IsNullOrWhiteSpace(connString)) return null;

        try
        {
            var result = new Dictionary<string, string>();

            if (connectionType == 1)
            {
                if (connString.StartsWith("mongodb://") || connString.StartsWith("mongodb+srv://"))
                {
                    var uri = new Uri(connString);
                    result["host"] = uri.Host;
                    if (uri.Port > 0) result["port"] = uri.Port.ToString();
                    if (!string.IsNullOrEmpty(uri.AbsolutePath) && uri.AbsolutePath != "/")
                        result["database"] = uri.AbsolutePath.TrimStart('/').Split('?')[0];
                    if (!string.IsNullOrEmpty(uri.UserInfo))
                    {
                        string[] parts = uri.UserInfo.Split(':', 2);
                        result["username"] = Uri.UnescapeDataString(parts[0]);
                        if (parts.Length > 1) result["password"] = Uri.UnescapeDataString(parts[1]);
                    }
                    return result;
                }
            }

            if (connString.Contains('='))
            {
                string[] pairs = connString.Split(';', StringSplitOptions.RemoveEmptyEntries);

                foreach (string pair in pairs)
                {
                    int eqIndex = pair.IndexOf('=');
                    if (eqIndex <= 0) continue;

                    string key = pair[..eqIndex].Trim().ToLower();
                    string value = pair[(eqIndex + 1)..].Trim();

                    switch (key)
                    {
                        case "host": case "server": result["host"] = value; break;
                        case "port": result["port"] = value; break;
                        case "database": result["database"] = value; break;
                        case "username": case "user id": case "user": result["username"] = value; break;
                        case "password": result["password"] = value; break;
                        case "service name": result["serviceName"] = value; break;
                    }
                }

                if (connectionType == 0 && connString.Contains("Data Source"))
                {
                    Match serverMatch = Regex.Match(connString, @"Data Source=([^;,]+)");
                    Match dbMatch = Regex.Match(connString, @"Initial Catalog=([^;]+)");
                    Match userMatch = Regex.Match(connString, @"User ID=([^;]+)");

                    if (serverMatch.Success) result["host"] = serverMatch.Groups[1].Value;
                    if (dbMatch.Success) result["port"] = dbMatch.Groups[1].Value;
                    if (userMatch.Success) result["serviceName"] = userMatch.Groups[1].Value;
                }

                if (result.ContainsKey("host"))
                    return result;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }
}
