/*
 * Declares roles and their two kinds of links: the users who hold a role and the connections a
 * role grants. Roles are created, listed and deleted here. Links are added or removed one pair at
 * a time, and AssignBulkUserRolesAsync gives one role to a list of users.
 */
namespace JalteRix.Data;

public interface IRolesData
{
    Task<string> CreateAsync(string name, string? description);
    Task DeleteAsync(string roleId);
    Task<List<Dictionary<string, object?>>> GetAllAsync();
    Task AssignUserRoleAsync(string userId, string roleId);
    Task RemoveUserRoleAsync(string userId, string roleId);
    Task<List<Dictionary<string, object?>>> GetUserRolesAsync(string userId);
    Task AssignConnectionRoleAsync(string connectionId, string roleId);
    Task RemoveConnectionRoleAsync(string connectionId, string roleId);
    Task<List<Dictionary<string, object?>>> GetConnectionRolesAsync(string connectionId);
    Task AssignBulkUserRolesAsync(string roleId, List<string> userIds);
}
