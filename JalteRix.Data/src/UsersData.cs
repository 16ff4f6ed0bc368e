using DbUtil.Entities;

namespace JalteRix.Data;

/// <summary>
/// Provides data access operations for user management against the SQL database.
/// </summary>
public class UsersData(ISqliteData dataCore) : IUsersData
{
    private readonly ISqliteData data = dataCore;

    /// <summary>
    /// Inserts a new user record and returns its assigned identifier.
    /// </summary>
    public async Task<string> CreateAsync(string email, string passwordHash, string? displayName, bool isAdmin, bool mustChangePassword)
    {
        // The id is generated here rather than by the database, so it can be returned without
        // reading the row back. ToString gives the 36-character hyphenated form.
        string userId = Guid.NewGuid().ToString();

        Dictionary<string, object?> parameters = new()
        {
            [a.cj.aje()] = userId,
            [a.cj.apt()] = email,
            [a.cj.apu()] = passwordHash,
            [a.cj.apv()] = displayName,
            [a.cj.apw()] = isAdmin ? 1 : 0,
            [a.cj.aom()] = 1,
            [a.cj.apx()] = mustChangePassword ? 1 : 0
        };

        // If the insert throws, no id is returned, so callers never receive an id for a row that
        // was not written.
        await data.ExecuteAsync(a.cj.apy(), parameters);
        return userId;
    }

    /// <summary>
    /// Gets a user record by email or returns null if not found.
    /// </summary>
    public async Task<UserRecord?> GetByEmailAsync(string email)
    {
        Dictionary<string, object?> parameters = new()
        {
            [a.cj.apt()] = email
        };

        List<Dictionary<string, object>> rows = await data.QueryAsync(a.cj.aqb(), parameters);
        if (rows.Count == 0)
        {
            return null;
        }
        // If more than one row matches, only the first is mapped.
        return MapUser(rows[0]);
    }

    /// <summary>
    /// Gets a user record by unique identifier or returns null if not found.
    /// </summary>
    public async Task<UserRecord?> GetByIdAsync(string userId)
    {
        Dictionary<string, object?> parameters = new()
        {
            [a.cj.aje()] = userId
        };

        List<Dictionary<string, object>> rows = await data.QueryAsync(a.cj.aqc(), parameters);
        if (rows.Count == 0)
        {
            return null;
        }
        return MapUser(rows[0]);
    }

    /// <summary>
    /// Gets all user rows.
    /// </summary>
    public Task<List<Dictionary<string, object>>> GetAllAsync() =>
        data.QueryAsync(a.cj.aly(), null);

    /// <summary>
    /// Updates the display name and the admin and active flags for the specified user.
    /// </summary>
    public async Task UpdateAsync(string userId, string? displayName, bool isAdmin, bool isActive)
    {
        Dictionary<string, object?> parameters = new()
        {
            [a.cj.aje()] = userId,
            [a.cj.apv()] = displayName,
            [a.cj.apw()] = isAdmin ? 1 : 0,
            [a.cj.aom()] = isActive ? 1 : 0
        };

        await data.ExecuteAsync(a.cj.aqh(), parameters);
    }

    /// <summary>
    /// Replaces the password hash for the specified user.
    /// </summary>
    public async Task UpdatePasswordAsync(string userId, string passwordHash)
    {
        Dictionary<string, object?> parameters = new()
        {
            [a.cj.aje()] = userId,
            [a.cj.apu()] = passwordHash
        };

        await data.ExecuteAsync(a.cj.aqg(), parameters);
    }

    /// <summary>
    /// Stores a new password hash for the specified user.
    /// </summary>
    public async Task AdminResetPasswordAsync(string userId, string passwordHash)
    {
        Dictionary<string, object?> parameters = new()
        {
            [a.cj.aje()] = userId,
            [a.cj.apu()] = passwordHash
        };

        await data.ExecuteAsync(a.cj.aqe(), parameters);
    }

    /// <summary>
    /// Records a login for the specified user.
    /// </summary>
    public async Task TouchLastLoginAsync(string userId)
    {
        Dictionary<string, object?> parameters = new()
        {
            [a.cj.aje()] = userId
        };

        await data.ExecuteAsync(a.cj.aqf(), parameters);
    }

    /// <summary>
    /// Returns the total number of user accounts in the system.
    /// </summary>
    public async Task<int> CountAsync()
    {
        List<Dictionary<string, object>> rows = await data.QueryAsync(a.cj.aqd(), null);

        // An empty result is treated as zero users rather than as an error.
        if (rows.Count == 0)
        {
            return 0;
        }

        // The count is taken from the first column of the first row. SQLite returns integers as
        // Int64, so Convert.ToInt32 narrows the value and throws if it exceeds the Int32 range.
        return Convert.ToInt32(rows[0].Values.First());
    }

    /// <summary>
    /// Deletes the specified user.
    /// </summary>
    public async Task DeleteAsync(string userId)
    {
        // These two statements run one after the other as separate calls. If the first one throws,
        // the second never runs.
        await data.ExecuteAsync(a.cj.apz(), new Dictionary<string, object?>
        {
            [a.cj.aje()] = userId
        });

        await data.ExecuteAsync(a.cj.aqa(), new Dictionary<string, object?>
        {
            [a.cj.aje()] = userId
        });
    }

    /// <summary>
    /// Text columns that come back null become empty strings, except DisplayName and LastLoginAt,
    /// which stay null. A flag reads true only when its stored value is exactly 1, so any other
    /// number, such as 2, reads as false.
    /// </summary>
    private static UserRecord MapUser(Dictionary<string, object> row) => new()
    {
        UserId = row[a.cj.alz()]?.ToString() ?? string.Empty,
        Email = row[a.cj.ama()]?.ToString() ?? string.Empty,
        PasswordHash = row[a.cj.amb()]?.ToString() ?? string.Empty,
        DisplayName = row[a.cj.amc()]?.ToString(),
        IsAdmin = Convert.ToInt32(row[a.cj.amd()]) == 1,
        IsActive = Convert.ToInt32(row[a.cj.ajp()]) == 1,
        MustChangePassword = Convert.ToInt32(row[a.cj.ame()]) == 1,
        CreatedAt = row[a.cj.ajr()]?.ToString() ?? string.Empty,
        LastLoginAt = row[a.cj.amf()]?.ToString()
    };
}
