/*
 * Data shapes shared by the data layer and the API: stored user and connection rows, the body for
 * creating or changing a connection, audit rows, Redis key and value views, and the role name
 * constants.
 */
using DbUtil.Entities.enums;

namespace DbUtil.Entities;

public class UserRecord
{
    public string UserId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string PasswordHash { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public bool IsAdmin { get; set; }
    public bool IsActive { get; set; }
    public bool MustChangePassword { get; set; }
    /// <summary>
    /// Times are held as text rather than DateTime; LastLoginAt is null until set.
    /// </summary>
    public string CreatedAt { get; set; } = string.Empty;
    public string? LastLoginAt { get; set; }
}

public class ConnectionRecord
{
    public string ConnectionId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Type uses ConnectionType, which is kept as its number in the Connections table.
    /// </summary>
    public ConnectionType Type { get; set; }
    public string ConnString { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Environment { get; set; } = string.Empty;
    public int TimeoutSeconds { get; set; }
    public int MaxRows { get; set; }
    public bool IsActive { get; set; }
    public bool NeedsPassword { get; set; }
    public string? CreatedBy { get; set; }
    public string CreatedAt { get; set; } = string.Empty;
    public string UpdatedAt { get; set; } = string.Empty;
}

public class ConnectionRequest
{
    public string Name { get; set; } = string.Empty;
    public ConnectionType Type { get; set; }
    public string ConnString { get; set; } = string.Empty;
    public string? ConnectionFields { get; set; }
    public string? Description { get; set; }
    public string? Environment { get; set; }
    public string? FolderId { get; set; }
    /// <summary>
    /// A body that leaves these out gets a 30-second timeout and a 1000-row limit.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;
    public int MaxRows { get; set; } = 1000;
    public bool NeedsPassword { get; set; }
}

public class SetupMetaData
{
    public List<string> SupportedConnectionTypes { get; set; } = [];
}

public class AuditEntry
{
    public string? UserId { get; set; }
    public string? UserEmail { get; set; }
    public string? ConnectionId { get; set; }
    public string? ConnectionName { get; set; }
    public string? QueryText { get; set; }
    public int RowsReturned { get; set; }
    public long DurationMs { get; set; }
    public string? Status { get; set; }
    public string? RejectionReason { get; set; }
    public string? IpAddress { get; set; }
}

public class RedisKeyInfo
{
    public string Key { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public long Ttl { get; set; }
}

public class RedisValueResult
{
    public string Key { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public long Ttl { get; set; }
    /// <summary>
    /// Value is untyped, so its shape depends on the key's Type.
    /// </summary>
    public object? Value { get; set; }
    public long Size { get; set; }
}

public class SortedSetMember
{
    public string Member { get; set; } = string.Empty;
    public double Score { get; set; }
}

public static class UserRoles
{
    public const string Admin = "admin";
    public const string User = "user";
}
