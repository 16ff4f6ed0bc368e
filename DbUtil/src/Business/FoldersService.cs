/*
 * Manages connection folders and builds the folder tree shown to a user. The create, update,
 * delete and move calls normalise their arguments and forward them to IFoldersData.
 * GetConnectionTree reads every folder and the connections the caller may see, then links both
 * into one ConnectionTreeResult in memory.
 */
using DbUtil.Entities.Responses;
using JalteRix.Data;

namespace JalteRix.Business;

public interface IFoldersService
{
    Task<List<Dictionary<string, object?>>> GetAllFoldersAsync();
    Task<string> CreateFolder(string name, string? parentFolderId, int sortOrder);
    Task UpdateFolder(string folderId, string name, string? parentFolderId, int sortOrder);
    Task DeleteFolder(string folderId);
    Task MoveConnection(string connectionId, string? folderId);
    Task<ConnectionTreeResult> GetConnectionTree(string? userId, bool isAdmin);
}

public class FoldersService(IFoldersData folders, IConnectionsSetupData connections) : IFoldersService
{
    public Task<List<Dictionary<string, object?>>> GetAllFoldersAsync() => folders.GetAllAsync();

    /// <summary>
    /// Names are required and trimmed. A blank parent id becomes null, which puts the folder at the
    /// root of the tree.
    /// </summary>
    public Task<string> CreateFolder(string name, string? parentFolderId, int sortOrder) =>
        folders.CreateAsync(RequireName(name), NullIfBlank(parentFolderId), sortOrder);

    public Task UpdateFolder(string folderId, string name, string? parentFolderId, int sortOrder) =>
        folders.UpdateAsync(folderId, RequireName(name), NullIfBlank(parentFolderId), sortOrder);

    public Task DeleteFolder(string folderId) => folders.DeleteAsync(folderId);

    public Task MoveConnection(string connectionId, string? folderId) => folders.MoveAsync(connectionId, NullIfBlank(folderId));

    /// <summary>
    /// Folders nest under their parents; each connection the user may see sits in its folder, or
    /// at the root when it has none or its folder is gone.
    /// </summary>
    public async Task<ConnectionTreeResult> GetConnectionTree(string? userId, bool isAdmin)
    {
        // Admins see every connection, while a non-admin without a user id gets an empty list
        // without any lookup.
        var visible = isAdmin ? await connections.GetAllAsync()
            : userId == null ? [] : await connections.GetAllForUserAsync(userId);
        // Folders are keyed by FolderId, so two folders with the same id make ToDictionary throw.
        var nodes = (await folders.GetAllAsync()).Select(f => new FolderNode
        {
            FolderId = f["FolderId"]?.ToString() ?? string.Empty,
            Name = f["Name"]?.ToString() ?? string.Empty,
            ParentFolderId = f["ParentFolderId"]?.ToString(),
            SortOrder = Convert.ToInt32(f["SortOrder"] ?? 0)
        }).ToDictionary(n => n.FolderId);

        var tree = new ConnectionTreeResult();
        // Sorting before attaching keeps every child list in SortOrder-then-Name order, because
        // each node is appended to its parent in that sequence. With A (order 2), B (order 1,
        // parent A) and C (order 1), the loop runs B, C, A: B joins A, then C and A go to the
        // root.
        foreach (var node in nodes.Values.OrderBy(n => n.SortOrder).ThenBy(n => n.Name))
        {
            if (node.ParentFolderId != null && nodes.TryGetValue(node.ParentFolderId, out var parent)) parent.Folders.Add(node);
            else tree.Folders.Add(node);
        }
        foreach (var connection in visible)
        {
            string? folderId = connection["FolderId"]?.ToString();
            if (folderId != null && nodes.TryGetValue(folderId, out var folder)) folder.Connections.Add(connection);
            else tree.Connections.Add(connection);
        }
        return tree;
    }

    private static string RequireName(string name) =>
        string.IsNullOrWhiteSpace(name) ? throw new InvalidOperationException("Folder name is required.") : name.Trim();

    /// <summary>
    /// Only a blank value becomes null; any other value is kept as it is, untrimmed.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
