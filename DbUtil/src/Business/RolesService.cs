/*
 * Role management for users and connections, passed through to IRolesData; only role creation
 * checks its input, and only setting a connection's roles combines several data calls. Role lists
 * come back from the data layer as rows that map each column name to its value.
 */
using DbUtil.Entities.Responses;
using JalteRix.Data;

namespace JalteRix.Business;

public interface IRolesService
{
    Task<List<Dictionary<string, object?>>> GetAllRolesAsync();
    Task<string> CreateRoleAsync(CreateRoleRequest request);
    Task DeleteRoleAsync(string roleId);
    Task<List<Dictionary<string, object?>>> GetRolesForUserAsync(string userId);
    Task AssignRoleToUserAsync(string userId, string roleId);
    Task RemoveRoleFromUserAsync(string userId, string roleId);
    Task<List<Dictionary<string, object?>>> GetRolesForConnectionAsync(string connectionId);
    Task SetConnectionRolesAsync(string connectionId, List<string> roleIds);
}

public class RolesService(IRolesData roles) : IRolesService
{
    public Task<List<Dictionary<string, object?>>> GetAllRolesAsync() => roles.GetAllAsync();

    /// <summary>
    /// A null, empty or blank name throws before any data call; a name of "  ops " is stored as
    /// "ops", and Description is passed on unchanged, null included.
    /// </summary>
    public Task<string> CreateRoleAsync(CreateRoleRequest request) =>
        string.IsNullOrWhiteSpace(request.Name)
            ? throw new InvalidOperationException("Role name is required.")
            : roles.CreateAsync(request.Name.Trim(), request.Description);

    public Task DeleteRoleAsync(string roleId) => roles.DeleteAsync(roleId);

    public Task<List<Dictionary<string, object?>>> GetRolesForUserAsync(string userId) => roles.GetUserRolesAsync(userId);

    public Task AssignRoleToUserAsync(string userId, string roleId) => roles.AssignUserRoleAsync(userId, roleId);

    public Task RemoveRoleFromUserAsync(string userId, string roleId) => roles.RemoveUserRoleAsync(userId, roleId);

    public Task<List<Dictionary<string, object?>>> GetRolesForConnectionAsync(string connectionId) => roles.GetConnectionRolesAsync(connectionId);

    /// <summary>Replaces the connection's grants with the given roles.</summary>
    public async Task SetConnectionRolesAsync(string connectionId, List<string> roleIds)
    {
        // Removes each current grant first, taking its id from the row's RoleId column, then
        // assigns each requested id once: ["a","a","b"] makes two assign calls. An empty list
        // leaves the connection with no roles.
        foreach (var granted in await roles.GetConnectionRolesAsync(connectionId))
            await roles.RemoveConnectionRoleAsync(connectionId, granted["RoleId"]!.ToString()!);
        foreach (var roleId in roleIds.Distinct())
            await roles.AssignConnectionRoleAsync(connectionId, roleId);
    }
}
