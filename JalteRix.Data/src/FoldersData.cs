using System.Collections.Generic;
using JalteRix.Data.Setup;

namespace JalteRix.Data;

/// <summary>
/// SQLite persistence adapter for folder rows.
/// </summary>
public class FoldersData : IFoldersData
{
    private readonly ISqliteData sqliteData;

    public FoldersData(ISqliteData sqliteData)
    {
        this.sqliteData = sqliteData;
    }

    public async Task<string> CreateAsync(string name, string? parentFolderId, int sortOrder)
    {
        string folderId = Guid.NewGuid().ToString();
        Dictionary<string, object?> parameters = new()
        {
            ["FolderId"] = folderId,
            ["Name"] = name,
            ["ParentFolderId"] = parentFolderId,
            ["SortOrder"] = sortOrder,
        };
        // The id is generated here rather than by SQLite, so the caller gets it back without a
        // second query.
        await sqliteData.ExecuteAsync(SqlScripts.InsertFolder, parameters);
        return folderId;
    }

    public async Task UpdateAsync(string folderId, string name, string? parentFolderId, int sortOrder)
    {
        Dictionary<string, object?> parameters = new()
        {
            ["FolderId"] = folderId,
            ["Name"] = name,
            ["ParentFolderId"] = parentFolderId,
            ["SortOrder"] = sortOrder,
        };
        // An unknown folderId matches no row and passes without an error.
        await sqliteData.ExecuteAsync(SqlScripts.UpdateFolder, parameters);
    }

    public async Task DeleteAsync(string folderId)
    {
        Dictionary<string, object?> parameters = new()
        {
            ["FolderId"] = folderId,
        };
        // Connections go to the root first so none are left pointing at a folder that no longer exists.
        await sqliteData.ExecuteAsync(SqlScripts.ClearConnectionFolderAssignments, parameters);
        Dictionary<string, object?> detachParameters = new()
        {
            ["FolderId"] = folderId,
            ["NewParentFolderId"] = null,
        };
        // Child folders are lifted to the top level rather than deleted with their parent; their
        // own connections stay.
        await sqliteData.ExecuteAsync(SqlScripts.MoveFolderParent, detachParameters);
        Dictionary<string, object?> deleteParameters = new()
        {
            ["FolderId"] = folderId,
        };
        // These three statements are separate calls, so a failure partway leaves the earlier steps
        // applied.
        await sqliteData.ExecuteAsync(SqlScripts.DeleteFolder, deleteParameters);
    }

    public Task<List<Dictionary<string, object?>>> GetAllAsync()
    {
        // Rows with equal sortOrder come back ordered by name.
        return sqliteData.QueryAsync(SqlScripts.GetAllFolders, null);
    }

    /// <summary>
    /// Moves the connection into the folder; a null folderId moves it to the top level.
    /// </summary>
    public Task MoveAsync(string connectionId, string? folderId) =>
        sqliteData.ExecuteAsync(SqlScripts.UpdateConnectionFolder, new Dictionary<string, object?> { ["ConnectionId"] = connectionId, ["FolderId"] = folderId });

    /// <summary>
    /// The order is passed as a string here, unlike the int taken by CreateAsync and UpdateAsync.
    /// </summary>
    public async Task UpdateFolderOrder(string sortOrder, string folderId)
    {
        Dictionary<string, object?> parameters = new()
        {
            ["sortOrder"] = sortOrder,
            ["folderId"] = folderId,
        };
        await sqliteData.ExecuteAsync("UPDATE Folders SET sortOrder = @sortOrder WHERE folderId = @folderId", parameters);
    }
}
