/*
 * Declares user accounts: creating them, looking them up by email or id, listing, editing flags,
 * changing or admin-resetting the password hash, recording the last login, counting and deleting.
 */
using DbUtil.Entities;

namespace JalteRix.Data;

public interface IUsersData
{
    Task<string> CreateAsync(string email, string passwordHash, string? displayName, bool isAdmin, bool mustChangePassword);
    Task<UserRecord?> GetByEmailAsync(string email);
    Task<UserRecord?> GetByIdAsync(string userId);
    Task<List<Dictionary<string, object?>>> GetAllAsync();
    Task UpdateAsync(string userId, string? displayName, bool isAdmin, bool isActive);
    Task UpdatePasswordAsync(string userId, string passwordHash);
    Task AdminResetPasswordAsync(string userId, string passwordHash);
    Task TouchLastLoginAsync(string userId);
    Task<int> CountAsync();
    Task DeleteAsync(string userId);
}
