/*
 * Declares the store of connection definitions: setting up its tables, creating, saving, updating
 * and deleting connections, and reading them by id or name. Reads come back either as typed
 * records or as flat column dictionaries. HasAccessAsync and GetAllForUserAsync tie connections to
 * a user through roles. UpdateConnStringAsync replaces only a connection's connection string and
 * its field data.
 */
using DbUtil.Entities;

namespace JalteRix.Data;

public interface IConnectionsSetupData
{
    Task EnsureSetupTablesAsync();
    Task<SetupMetaData?> GetSetupMetaDataAsync();
    Task<string> InsertAsync(ConnectionRequest request, string createdBy);
    Task<string> SaveAsync(ConnectionRequest request, string createdBy);
    Task UpdateAsync(string connectionId, ConnectionRequest request);
    Task DeleteAsync(string connectionId);
    Task<ConnectionRecord> GetByIdAsync(string connectionId);
    Task<Dictionary<string, object?>> GetFlatByIdAsync(string connectionId);
    Task<ConnectionRecord?> GetByNameAsync(string name);
    Task<List<Dictionary<string, object?>>> GetAllAsync();
    Task<List<Dictionary<string, object?>>> GetAllFlatAsync();
    /// <summary>
    /// The active connections granted to one of the user's roles.
    /// </summary>
    Task<List<Dictionary<string, object?>>> GetAllForUserAsync(string userId);
    Task<bool> HasAccessAsync(string connectionId, string userId);
    Task UpdateConnStringAsync(string connectionId, string connString, string? connectionFields);
}
