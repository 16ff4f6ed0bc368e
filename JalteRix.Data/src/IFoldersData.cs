/*
 * Declares folders for grouping connections: creating, editing, deleting and listing them, and
 * moving a connection into a folder or out of all folders.
 */
namespace JalteRix.Data;

public interface IFoldersData
{
    Task<string> CreateAsync(string name, string? parentFolderId, int sortOrder);
    Task UpdateAsync(string folderId, string name, string? parentFolderId, int sortOrder);
    Task DeleteAsync(string folderId);
    Task<List<Dictionary<string, object?>>> GetAllAsync();
    Task MoveAsync(string connectionId, string? folderId);
}
