/*
 * Request and response bodies of the API endpoints. Most are mutable classes whose strings start
 * empty and whose lists start as empty lists, so a field missing from a request body binds to ""
 * or [] rather than null. Nullable properties mark fields that a body may leave out.
 */
using System.ComponentModel.DataAnnotations;
using DbUtil.Entities;

namespace DbUtil.Entities.Responses;

/// <summary>
/// Single-value records used as whole response bodies, such as the error text of a 401 or 400.
/// </summary>
public record ErrorResponse(string Error);
public record MessageResponse(string Message);
public record ConnectionIdResponse(string ConnectionId);
public record UserIdResponse(string UserId);
public record RoleIdResponse(string RoleId);
public record FolderIdResponse(string FolderId);

public class StatusMessageResponse
{
    public string Status { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Carries an id under the name QueryId, together with a message.
/// </summary>
public class IdMessageResponse
{
    public string QueryId { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public class LoginRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

/// <summary>
/// Body of a successful sign-in; MustChangePassword carries the flag described on AuthController.
/// </summary>
public class LoginResponse
{
    public string Token { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public bool IsAdmin { get; set; }
    public bool MustChangePassword { get; set; }
}

public class CreateUserRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public bool IsAdmin { get; set; }
}

public class UpdateUserRequest
{
    public string? DisplayName { get; set; }
    public bool IsAdmin { get; set; }
    /// <summary>
    /// IsActive binds as true when a body leaves it out, while IsAdmin binds as false.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

/// <summary>
/// Body of change-password; an empty or blank NewPassword is refused there with 400.
/// </summary>
public class ResetPasswordRequest
{
    public string NewPassword { get; set; } = string.Empty;
}

/// <summary>
/// RolesService trims Name and refuses it when blank; Description may be null.
/// </summary>
public class CreateRoleRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
}

public class AssignRoleRequest
{
    public string RoleId { get; set; } = string.Empty;
}

public class CreateFolderRequest
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// ParentFolderId is nullable, and SortOrder binds as 0 when left out.
    /// </summary>
    public string? ParentFolderId { get; set; }
    public int SortOrder { get; set; }
}

public class MoveConnectionRequest
{
    public string? FolderId { get; set; }
}

/// <summary>
/// One folder of the connection tree. Folders holds child nodes of the same type, so the tree can
/// nest to any depth, and Connections holds connection rows that map each column name to its value.
/// </summary>
public class FolderNode
{
    public string FolderId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? ParentFolderId { get; set; }
    public int SortOrder { get; set; }
    public List<FolderNode> Folders { get; set; } = [];
    public List<Dictionary<string, object?>> Connections { get; set; } = [];
}

/// <summary>Root folders with their sub-folders and connections, and the connections outside any folder.</summary>
public class ConnectionTreeResult
{
    public List<FolderNode> Folders { get; set; } = [];
    public List<Dictionary<string, object?>> Connections { get; set; } = [];
}

public class DuplicateRequest
{
    public string NewName { get; set; } = string.Empty;
    public string? FolderId { get; set; }
}

public class SetCredentialsRequest
{
    public string ConnString { get; set; } = string.Empty;
    public string? ConnectionFields { get; set; }
}

public class ExportImportRequest
{
    public string? Passphrase { get; set; }
}

public class ImportRequest
{
    public string? Passphrase { get; set; }
    public bool SkipPassword { get; set; }
    /// <summary>
    /// Data is nullable, so a body without it binds to null rather than to an empty file.
    /// </summary>
    public ConnectionExportFile? Data { get; set; }
}

public class ConnectionExportFile
{
    public int ExportVersion { get; set; }
    public string ExportedAt { get; set; } = string.Empty;
    /// <summary>
    /// Folders and Connections start as empty lists but are nullable, so they are null only when a
    /// body sets them to null explicitly; readers must allow for both.
    /// </summary>
    public List<FolderExportEntry>? Folders { get; set; } = [];
    public List<ConnectionExportEntry>? Connections { get; set; } = [];
}

public class FolderExportEntry
{
    public string FolderId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? ParentFolderId { get; set; }
    public int SortOrder { get; set; }
}

/// <summary>
/// One exported connection; Type is a plain int here, while ConnectionRecord uses the
/// ConnectionType enum.
/// </summary>
public class ConnectionExportEntry
{
    public string Name { get; set; } = string.Empty;
    public int Type { get; set; }
    public string? Description { get; set; }
    public string? Environment { get; set; }
    public string? FolderId { get; set; }
    public int TimeoutSeconds { get; set; }
    public int MaxRows { get; set; }
    public string ConnString { get; set; } = string.Empty;
    public string? ConnectionFields { get; set; }
}

public class ImportResultResponse
{
    public int Imported { get; set; }
    public int Total { get; set; }
    public List<string> Errors { get; set; } = [];
}

/// <summary>
/// Title and QueryText carry [Required]; under model validation this also rejects empty strings,
/// because RequiredAttribute refuses them unless AllowEmptyStrings is set.
/// </summary>
public class SaveQueryRequest
{
    [Required] public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    [Required] public string QueryText { get; set; } = string.Empty;
    public string? ConnectionId { get; set; }
    public bool IsTeam { get; set; }
}

/// <summary>A statement for a SQL connection, or database, collection and filter for MongoDB.</summary>
public class QueryRequest
{
    public string? QueryText { get; set; }
    public string? Database { get; set; }
    public string? Collection { get; set; }
    /// <summary>
    /// Filter is typed as object, so it takes whatever JSON value the serializer binds, unlike
    /// MongoQueryRequest, where Filter is a string.
    /// </summary>
    public object? Filter { get; set; }
}

public class QueryValidationResult
{
    public bool Valid { get; set; }
    public string? Error { get; set; }
}

public class MongoQueryRequest
{
    public string Database { get; set; } = string.Empty;
    public string Collection { get; set; } = string.Empty;
    public string? Filter { get; set; }
    /// <summary>
    /// Limit binds as 0 when left out.
    /// </summary>
    public int Limit { get; set; }
}

public class MongoQueryResult
{
    public int Count { get; set; }
    /// <summary>
    /// Documents are returned as strings, one per document, with Count as a separate number.
    /// </summary>
    public List<string> Documents { get; set; } = [];
}

public class RedisKeysResponse
{
    public List<RedisKeyInfo> Keys { get; set; } = [];
    public int Total { get; set; }
    public string Pattern { get; set; } = string.Empty;
}

public class HealthResponse
{
    public string Status { get; set; } = string.Empty;
    public string Service { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Timestamp { get; set; } = string.Empty;
}

/// <summary>
/// Path, access, read and write results for one database file; the booleans default to false, so a
/// check that was never set reads as failed.
/// </summary>
public class DbHealth
{
    public string Path { get; set; } = string.Empty;
    public bool PathAccessible { get; set; }
    public bool CanRead { get; set; }
    public bool CanWrite { get; set; }
    public string? Error { get; set; }
}

public class SetupStatusResponse
{
    public bool IsFirstSetup { get; set; }
    public bool DatabasesReady { get; set; }
    /// <summary>
    /// ControlDb and AuditDb start as new DbHealth objects, so they are not null unless a caller
    /// sets them to null.
    /// </summary>
    public DbHealth ControlDb { get; set; } = new();
    public DbHealth AuditDb { get; set; } = new();
}

public class LogExcerptResponse
{
    public string Text { get; set; } = string.Empty;
    public int Entries { get; set; }
    public int Bytes { get; set; }
    public bool Truncated { get; set; }
    public string? From { get; set; }
    public string? To { get; set; }
    public int WindowMinutes { get; set; }
    public int MaxBytes { get; set; }
    public string? LogDirectory { get; set; }
    public string? MinimumLevel { get; set; }
    public string? ServerVersion { get; set; }
}

public class LicenseValidateRequest
{
    public string LicenseKey { get; set; } = string.Empty;
}

public class LicenseValidateResult
{
    public bool Valid { get; set; }
    public string? Plan { get; set; }
    public int MaxUsers { get; set; }
    public int MaxConnections { get; set; }
    public string? Error { get; set; }
}

public class LicenseStatusResponse
{
    public string Plan { get; set; } = string.Empty;
    public int MaxUsers { get; set; }
    public int MaxConnections { get; set; }
    public bool Activated { get; set; }
}

public class LicenseActivateRequest
{
    public string LicenseKey { get; set; } = string.Empty;
    public string? Plan { get; set; }
    public int MaxUsers { get; set; }
    public int MaxConnections { get; set; }
    public string? CustomerName { get; set; }
    public string? ExpiresAt { get; set; }
}

/// <summary>
/// ActivatedAt and ExpiresAt are strings, not DateTime values.
/// </summary>
public class StoredLicense
{
    public string LicenseKey { get; set; } = string.Empty;
    public string Plan { get; set; } = string.Empty;
    public int MaxUsers { get; set; }
    public int MaxConnections { get; set; }
    public string? CustomerName { get; set; }
    public string? ExpiresAt { get; set; }
    public string ActivatedAt { get; set; } = string.Empty;
    public bool Activated { get; set; }
}

/// <summary>
/// Besides Success, it reports the new limits and how many users and connections were reactivated
/// or deactivated.
/// </summary>
public class LicenseActivateResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? Error { get; set; }
    public int MaxUsers { get; set; }
    public int MaxConnections { get; set; }
    public int UsersReactivated { get; set; }
    public int UsersDeactivated { get; set; }
    public int ConnectionsReactivated { get; set; }
    public int ConnectionsDeactivated { get; set; }
}

public class SchemaListResponse
{
    public List<string> Tables { get; set; } = [];
    public List<string> Views { get; set; } = [];
    public List<string> Schemas { get; set; } = [];
}

public class TablesViewsResponse
{
    public List<string> Tables { get; set; } = [];
    public List<string> Views { get; set; } = [];
}

public class DatabaseCollectionsResponse
{
    public List<string> Databases { get; set; } = [];
    /// <summary>
    /// Collections is a Dictionary initialised with an empty collection expression, so it starts
    /// empty rather than null; its values are untyped objects.
    /// </summary>
    public Dictionary<string, object> Collections { get; set; } = [];
}

public class SchemaObjectsResponse
{
    public string Schema { get; set; } = string.Empty;
    public List<string> Tables { get; set; } = [];
    public List<string> Views { get; set; } = [];
}

/// <summary>
/// Column metadata is kept entirely as nullable strings, Length and Nullable included.
/// </summary>
public class ColumnInfo
{
    public string? Name { get; set; }
    public string? Type { get; set; }
    public string? Length { get; set; }
    public string? Nullable { get; set; }
    public string? Key { get; set; }
}

public class IndexInfo
{
    public string? IndexName { get; set; }
    public string? Column { get; set; }
    /// <summary>
    /// Position and NonUnique are also strings, not numbers or booleans.
    /// </summary>
    public string? Position { get; set; }
    public string? NonUnique { get; set; }
    public string? Definition { get; set; }
}

public class ConstraintInfo
{
    public string? Name { get; set; }
    public string? Type { get; set; }
    public string? Condition { get; set; }
    public string? Definition { get; set; }
}

public class ForeignKeyInfo
{
    public string? Name { get; set; }
    public string? Column { get; set; }
    public string? RefTable { get; set; }
    public string? RefColumn { get; set; }
    public string? Definition { get; set; }
}

public class TableInfoResponse
{
    public string Table { get; set; } = string.Empty;
    /// <summary>
    /// RowCount is a nullable string, while ColumnCount is an int.
    /// </summary>
    public string? RowCount { get; set; }
    public int ColumnCount { get; set; }
    public List<ColumnInfo> Columns { get; set; } = [];
    public List<IndexInfo> Indexes { get; set; } = [];
    public List<ConstraintInfo> Constraints { get; set; } = [];
    public List<string> PrimaryKeys { get; set; } = [];
    public List<ForeignKeyInfo> ForeignKeys { get; set; } = [];
}
