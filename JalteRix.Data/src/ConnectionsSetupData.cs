/*
 * Stores connection definitions in a SQLite store through ISqliteData and runs every connection
 * string and field set through IEncryptionService on the way in and out. Writes encrypt before the
 * SQL call and reads decrypt after the query. The execution, flat and by-id reads each decrypt, or
 * also mask the password, in their own way. EncryptAndUpdateConnectionStrings walks existing rows
 * and encrypts or re-encrypts stored strings. When a row has no field set, it rebuilds one from
 * the legacy connection string through ParseLegacyConnectionString. Every query result arrives as
 * a list of column-name dictionaries, so mapping reads columns by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DbUtil.Entities;
using DbUtil.Entities.enums;
using JalteRix.Data.Stores.ConnectionsSetup;

namespace JalteRix.Data;

/// <summary>
/// Both dependencies come from the primary constructor and are shared by every method; no other
/// state is held between calls.
/// </summary>
public class ConnectionsSetupData(ISqliteData sqlite, IEncryptionService encryption) : IConnectionsSetupData
{
    private readonly ISqliteData _sqlite = sqlite;
    private readonly IEncryptionService _encryption = encryption;

    // -------------------------------------------------------------------------
    // Setup Data
    // -------------------------------------------------------------------------

    public Task<SetupMetaData?> GetSetupMetaDataAsync()
    {
        // The list starts empty so the loop below can add to it directly.
        var metaData = new SetupMetaData
        {
            SupportedConnectionTypes = []
        };

        foreach (ConnectionType type in Enum.GetValues<ConnectionType>())
        {
            // Each entry pairs an enum member's name with its integer value, so a member X with
            // value 2 is listed as "X = 2".
            metaData.SupportedConnectionTypes.Add($"{type} = {(int)type}");
        }

        return Task.FromResult<SetupMetaData?>(metaData);
    }

    // -------------------------------------------------------------------------
    // Connection CRUD
    // -------------------------------------------------------------------------

    public async Task<string> InsertAsync(ConnectionRequest connection, string createdBy)
    {
        // The id is generated here, not by the database, so it can be returned to the caller
        // without a second query.
        string connectionId = Guid.NewGuid().ToString();

        // NeedsPassword is written as 1 or 0, and the reads below treat only 1 as true.
        var param = new Dictionary<string, object?>
        {
            ["@ConnectionId"] = connectionId,
            ["@Name"] = connection.Name,
            ["@Type"] = (int)connection.Type,
            ["@ConnString"] = _encryption.Encrypt(connection.ConnString),
            ["@ConnectionFields"] = EncryptFields(connection.ConnectionFields),
            ["@Description"] = connection.Description,
            ["@Environment"] = connection.Environment,
            ["@FolderId"] = connection.FolderId,
            ["@TimeoutSeconds"] = connection.TimeoutSeconds,
            ["@MaxRows"] = connection.MaxRows,
            ["@NeedsPassword"] = connection.NeedsPassword ? 1 : 0,
            ["@CreatedBy"] = createdBy
        };

        await _sqlite.ExecuteAsync(SqlQueries.InsertConnection, param);

        return connectionId;
    }

    /// <summary>
    /// Same insert statement and new id as InsertAsync, but ConnString and ConnectionFields are
    /// written exactly as received, with no encryption step.
    /// </summary>
    public async Task<string> SaveAsync(ConnectionRequest connection, string createdBy)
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

        await _sqlite.ExecuteAsync(SqlQueries.InsertConnection, param);

        return connectionId;
    }

    public async Task UpdateAsync(string connectionId, ConnectionRequest connection)
    {
        // A null, empty or whitespace connection string is passed through unencrypted; any other
        // value is encrypted before storage.
        string connString = string.IsNullOrWhiteSpace(connection.ConnString)
            ? connection.ConnString
            : _encryption.Encrypt(connection.ConnString);

        // IsActive is always set to 1 here, so an update also marks the connection active;
        // NeedsPassword and CreatedBy are not part of this update.
        var param = new Dictionary<string, object?>
        {
            ["@ConnectionId"] = connectionId,
            ["@Name"] = connection.Name,
            ["@Type"] = (int)connection.Type,
            ["@ConnString"] = connString,
            ["@ConnectionFields"] = EncryptFields(connection.ConnectionFields),
            ["@Description"] = connection.Description,
            ["@Environment"] = connection.Environment,
            ["@FolderId"] = connection.FolderId,
            ["@TimeoutSeconds"] = connection.TimeoutSeconds,
            ["@MaxRows"] = connection.MaxRows,
            ["@IsActive"] = 1
        };

        await _sqlite.ExecuteAsync(SqlQueries.UpdateConnection, param);
    }

    /// <summary>
    /// Replaces only the connection string and field set; the string is always encrypted, while a
    /// null or empty field set passes through unchanged.
    /// </summary>
    public async Task UpdateConnStringAsync(string connectionId, string connString, string? connectionFields)
    {
        var param = new Dictionary<string, object?>
        {
            ["@ConnectionId"] = connectionId,
            ["@ConnString"] = _encryption.Encrypt(connString),
            ["@ConnectionFields"] = EncryptFields(connectionFields)
        };

        await _sqlite.ExecuteAsync(SqlQueries.UpdateConnectionString, param);
    }

    public async Task DeleteAsync(string connectionId)
    {
        // The same parameter dictionary serves both statements below, since each needs only the
        // connection id.
        var param = new Dictionary<string, object?> { ["@ConnectionId"] = connectionId };
        await _sqlite.ExecuteAsync(SqlQueries.DeleteConnection, param);
        // Runs as a separate statement after the connection row is deleted, clearing the role
        // links for that id.
        await _sqlite.ExecuteAsync(Setup.SqlScripts.DeleteConnectionRoles, param);
    }

    public Task<List<Dictionary<string, object?>>> GetAllAsync()
    {
        return _sqlite.QueryAsync(SqlQueries.SelectAllConnections, null);
    }

    public Task<List<Dictionary<string, object?>>> GetAllForUserAsync(string userId) =>
        _sqlite.QueryAsync(Setup.SqlScripts.GetConnectionsForUserByRoles, new() { ["UserId"] = userId });

    /// <summary>
    /// Decrypts rows in place, so callers receive plaintext connection strings and field sets; a
    /// null ConnString is decrypted as an empty string.
    /// </summary>
    public async Task<List<Dictionary<string, object?>>> GetAllFlatAsync()
    {
        List<Dictionary<string, object?>> connections = await _sqlite.QueryAsync(SqlQueries.SelectConnections, null);

        foreach (Dictionary<string, object?> connection in connections)
        {
            connection["ConnectionFields"] = DecryptFields(connection["ConnectionFields"]?.ToString());
            string encryptedValue = connection["ConnString"]?.ToString() ?? string.Empty;
            connection["ConnString"] = _encryption.Decrypt(encryptedValue);
        }

        return connections;
    }

    public Task<List<Dictionary<string, object>>> GetConnectionsByFolder(string folderId)
    {
        var param = new Dictionary<string, object?> { ["@FolderId"] = folderId };
        return _sqlite.QueryAsync(SqlQueries.SelectConnectionsByFolder, param);
    }

    /// <summary>
    /// Returns null when no row matches, even though the return type is not marked nullable.
    /// </summary>
    public async Task<ConnectionRecord> GetByIdAsync(string connectionId)
    {
        var param = new Dictionary<string, object?> { ["@ConnectionId"] = connectionId };
        List<Dictionary<string, object>> rows = await _sqlite.QueryAsync(SqlQueries.SelectConnection, param);

        if (rows.Count == 0) return null!;

        return MapRowToConnectionRecord(rows[0]);
    }

    /// <summary>
    /// Returns a smaller record with only what running a query needs; an empty stored string is not
    /// decrypted and becomes empty.
    /// </summary>
    public async Task<ConnectionRecord?> GetConnectionForExecution(string connectionId)
    {
        var param = new Dictionary<string, object?> { ["@ConnectionId"] = connectionId };
        List<Dictionary<string, object>> rows = await _sqlite.QueryAsync(SqlQueries.SelectConnectionForExecution, param);

        if (rows.Count == 0) return null;

        Dictionary<string, object> row = rows[0];
        string encryptedConnString = row["ConnString"]?.ToString() ?? string.Empty;
        // A row lacking the NeedsPassword column, or holding anything other than 1, yields false.
        bool needsPassword = row.ContainsKey("NeedsPassword") && Convert.ToInt32(row["NeedsPassword"] ?? 0) == 1;

        return new ConnectionRecord
        {
            ConnectionId = row["ConnectionId"]?.ToString() ?? string.Empty,
            Name = row["Name"]?.ToString() ?? string.Empty,
            Type = (ConnectionType)Convert.ToInt32(row["Type"]),
            ConnString = string.IsNullOrEmpty(encryptedConnString) ? string.Empty : _encryption.Decrypt(encryptedConnString),
            TimeoutSeconds = Convert.ToInt32(row["TimeoutSeconds"]),
            MaxRows = Convert.ToInt32(row["MaxRows"]),
            NeedsPassword = needsPassword
        };
    }

    /// <summary>
    /// Returns a connection row whose connection string has the password removed;
    /// the stored encrypted connection string is kept under a separate key.
    /// </summary>
    public async Task<Dictionary<string, object?>> GetFlatByIdAsync(string connectionId)
    {
        var param = new Dictionary<string, object?> { ["@ConnectionId"] = connectionId };
        List<Dictionary<string, object>> rows = await _sqlite.QueryAsync(SqlQueries.SelectConnectionDetails, param);

        if (rows.Count == 0) return null!;

        Dictionary<string, object> row = rows[0];
        // The raw encrypted value is captured before the row is changed so it can be returned
        // alongside the masked string.
        string encryptedConnString = row["ConnString"]?.ToString() ?? string.Empty;
        row["ConnectionFields"] = DecryptFields(row["ConnectionFields"]?.ToString());

        string decryptedConnString = _encryption.Decrypt(encryptedConnString);
        string connStrWithoutPassword = RemovePasswordFromConnectionString(decryptedConnString);

        // The new dictionary copies the row and then overwrites ConnString with the masked text
        // and adds ConnStringEncrypted with the stored value.
        return new Dictionary<string, object?>(row)
        {
            ["ConnString"] = connStrWithoutPassword,
            ["ConnStringEncrypted"] = encryptedConnString
        };
    }

    public async Task<bool> ConnectionExists(string folderId, string connectionId)
    {
        var param = new Dictionary<string, object?> { ["@FolderId"] = folderId, ["@ConnectionId"] = connectionId };
        List<Dictionary<string, object>> result = await _sqlite.QueryAsync(SqlQueries.CheckConnectionExists, param);

        if (result.Count == 0) return false;

        // The query's first column of the first row is read as a count; any value above zero means
        // the connection is in that folder.
        return Convert.ToInt32(result[0].Values.First()) > 0;
    }

    // -------------------------------------------------------------------------
    // Encryption utilities
    // -------------------------------------------------------------------------

    public async Task EncryptAndUpdateConnectionStrings()
    {
        // Each row is handled in two stages: first the stored string is brought to the current
        // encryption form, then a missing field set is rebuilt from it.
        List<Dictionary<string, object>> connections = await _sqlite.QueryAsync(SqlQueries.SelectConnectionsForMigration, null);

        foreach (Dictionary<string, object> connection in connections)
        {
            string connString = connection["ConnString"]?.ToString() ?? "";
            string connId = connection["ConnectionId"]?.ToString() ?? "";
            string? connectionFields = connection["ConnectionFields"]?.ToString();
            int connectionType = Convert.ToInt32(connection["Type"]);

            // A non-empty value that IsEncrypted does not recognise is treated as plaintext and
            // encrypted for the first time.
            if (!string.IsNullOrEmpty(connString) && !_encryption.IsEncrypted(connString))
            {
                string encryptedValue = _encryption.Encrypt(connString);

                var param = new Dictionary<string, object?>
                {
                    ["@ConnectionId"] = connId,
                    ["@ConnString"] = encryptedValue
                };

                await _sqlite.ExecuteAsync(SqlQueries.UpdateConnectionEncryption, param);
                // The local copy is updated so the field-rebuild stage below decrypts the value
                // that is now stored.
                connString = encryptedValue;
            }
            else if (!string.IsNullOrEmpty(connString) && !_encryption.IsPasswordEncrypted(connString))
            {
                try
                {
                    string reEncryptedValue = _encryption.Encrypt(_encryption.Decrypt(connString));

                    var param = new Dictionary<string, object?>
                    {
                        ["@ConnectionId"] = connId,
                        ["@ConnString"] = reEncryptedValue
                    };

                    await _sqlite.ExecuteAsync(SqlQueries.UpdateConnectionEncryption, param);
                    connString = reEncryptedValue;
                }
                catch
                {
                    // The stored value stays as it is when it cannot be re-encrypted.
                }
            }

            // Rows that already hold a field set other than "{}" keep it; only null, empty or "{}"
            // field sets are rebuilt.
            if (!string.IsNullOrEmpty(connectionFields) && connectionFields != "{}")
                continue;

            string decryptedConnString;
            try
            {
                decryptedConnString = _encryption.Decrypt(connString);
            }
            catch
            {
                // A string that cannot be decrypted leaves the row's fields as they are and moves
                // on to the next row.
                continue;
            }

            Dictionary<string, string>? parsed = ParseLegacyConnectionString(decryptedConnString, connectionType);
            if (parsed == null)
                continue;

            var fieldsParam = new Dictionary<string, object?>
            {
                ["@ConnectionId"] = connId,
                ["@ConnectionFields"] = EncryptFields(System.Text.Json.JsonSerializer.Serialize(parsed))
            };

            await _sqlite.ExecuteAsync(SqlQueries.UpdateConnectionFields, fieldsParam);
        }
    }

    /// <summary>Start-up step: the setup tables exist before connections are read.</summary>
    public Task EnsureSetupTablesAsync() => _sqlite.EnsureDatabaseAsync();

    /// <summary>
    /// Looks up the id by name, then reloads the full record through GetByIdAsync, so the result is
    /// decrypted and mapped the same way.
    /// </summary>
    public async Task<ConnectionRecord?> GetByNameAsync(string name)
    {
        var rows = await _sqlite.QueryAsync(SqlQueries.SelectConnectionByName, new Dictionary<string, object?> { ["@Name"] = name });
        return rows.Count == 0 ? null : await GetByIdAsync(rows[0]["ConnectionId"]!.ToString()!);
    }

    public async Task<bool> HasAccessAsync(string connectionId, string userId)
    {
        var param = new Dictionary<string, object?> { ["@ConnectionId"] = connectionId, ["@UserId"] = userId };
        // The scalar result is read as a count, and any value above zero grants access.
        return Convert.ToInt32(await _sqlite.ExecuteScalarAsync(Setup.SqlScripts.CheckConnectionAccess, param)) > 0;
    }

    // -------------------------------------------------------------------------
    // Private helpers
    // -------------------------------------------------------------------------

    // The field set may hold a password, so it is stored encrypted like the connection string.
    private string? EncryptFields(string? fields) => string.IsNullOrEmpty(fields) ? fields : _encryption.Encrypt(fields);

    /// <summary>
    /// Mirrors EncryptFields: null or empty input is returned unchanged without calling the
    /// decryptor.
    /// </summary>
    private string? DecryptFields(string? fields) => string.IsNullOrEmpty(fields) ? fields : _encryption.Decrypt(fields);

    /// <summary>
    /// Expects every column read here to be present in the row; Environment falls back to "Dev"
    /// when null, and IsActive is true only for 1.
    /// </summary>
    private ConnectionRecord MapRowToConnectionRecord(Dictionary<string, object> row)
    {
        string encryptedConnString = row["ConnString"]?.ToString() ?? string.Empty;

        return new ConnectionRecord
        {
            ConnectionId = row["ConnectionId"]?.ToString() ?? string.Empty,
            Name = row["Name"]?.ToString() ?? string.Empty,
            Type = (ConnectionType)Convert.ToInt32(row["Type"]),
            ConnString = _encryption.Decrypt(encryptedConnString),
            Description = row["Description"]?.ToString(),
            Environment = row["Environment"]?.ToString() ?? "Dev",
            TimeoutSeconds = Convert.ToInt32(row["TimeoutSeconds"]),
            MaxRows = Convert.ToInt32(row["MaxRows"]),
            IsActive = Convert.ToInt32(row["IsActive"]) == 1,
            CreatedBy = row["CreatedBy"]?.ToString(),
            CreatedAt = row["CreatedAt"]?.ToString() ?? string.Empty,
            UpdatedAt = row["UpdatedAt"]?.ToString() ?? string.Empty
        };
    }

    /// <summary>
    /// Removes the password field from a decrypted connection string so callers
    /// receive connection details without plaintext credentials.
    /// </summary>
    private static string RemovePasswordFromConnectionString(string decryptedConnString)
    {
        // Drops a "Password=" or "password=" pair and its trailing semicolon, so
        // "Server=x;Password=abc;Database=d" becomes "Server=x;Database=d".
        string result = Regex.Replace(decryptedConnString, @"[Pp]assword=[^;]*;?", "");
        result = Regex.Replace(result, @":[^:@]*@", ":***@");
        return result;
    }

    /// <summary>
    /// Returns a dictionary of host, port, database, username, password and serviceName keys, or
    /// null when the input is blank, cannot be parsed, or yields no host.
    /// </summary>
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
                    // When the URI gives no port, Uri.Port is not positive, so no port key is
                    // added.
                    if (uri.Port > 0) result["port"] = uri.Port.ToString();
                    if (!string.IsNullOrEmpty(uri.AbsolutePath) && uri.AbsolutePath != "/")
                        result["database"] = uri.AbsolutePath.TrimStart('/').Split('?')[0];
                    if (!string.IsNullOrEmpty(uri.UserInfo))
                    {
                        // Splits at the first colon only, so a password that itself contains a
                        // colon stays whole, and both parts are URL-unescaped.
                        string[] parts = uri.UserInfo.Split(':', 2);
                        result["username"] = Uri.UnescapeDataString(parts[0]);
                        if (parts.Length > 1) result["password"] = Uri.UnescapeDataString(parts[1]);
                    }
                    return result;
                }
            }

            // Key-value parsing: "Server=db1;Port=5432;Database=app;User Id=u;Password=p" gives
            // host db1, port 5432, database app, username u and password p.
            if (connString.Contains('='))
            {
                string[] pairs = connString.Split(';', StringSplitOptions.RemoveEmptyEntries);

                foreach (string pair in pairs)
                {
                    int eqIndex = pair.IndexOf('=');
                    // Pairs without "=" or starting with "=" are skipped rather than producing an
                    // empty key.
                    if (eqIndex <= 0) continue;

                    // Keys are trimmed and lowercased, so "User Id" and "USER ID" both match the
                    // "user id" case.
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

                // For type 0, regexes read Data Source, Initial Catalog and User ID; "Data
                // Source=srv,1433;Initial Catalog=db" sets host "srv", stopping at the comma, and
                // database "db".
                if (connectionType == 0 && connString.Contains("Data Source"))
                {
                    Match serverMatch = Regex.Match(connString, @"Data Source=([^;,]+)");
                    Match dbMatch = Regex.Match(connString, @"Initial Catalog=([^;]+)");
                    Match userMatch = Regex.Match(connString, @"User ID=([^;]+)");

                    if (serverMatch.Success) result["host"] = serverMatch.Groups[1].Value;
                    if (dbMatch.Success) result["database"] = dbMatch.Groups[1].Value;
                    if (userMatch.Success) result["username"] = userMatch.Groups[1].Value;
                }

                // A host is required; a string whose keys match none of the host aliases returns
                // null, and the caller leaves that row's fields unchanged.
                if (result.ContainsKey("host"))
                    return result;
            }

            return null;
        }
        catch
        {
            // Any parsing exception, such as a malformed URI, is turned into null so one bad row
            // does not stop the calling loop.
            return null;
        }
    }
}
