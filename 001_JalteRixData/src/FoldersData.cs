using System.Collections.Generic;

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

    public async Task<string> AddFolder(string libraryId, string parentFolderId, int order)
    {
        string folderId = Guid.NewGuid().ToString();
        Dictionary<string, object?> parameters = new()
        {
            ["folderId"] = folderId,
            ["libraryId"] = libraryId,
            ["parentFolderId"] = parentFolderId,
            ["sortOrder"] = order,
        };
        // The id is generated here rather than by SQLite, so the caller gets it back without a
        // second query.
        await sqliteData.ExecuteAsync("INSERT INTO Folders (folderId, libraryId, parentFolderId, sortOrder) VALUES (@folderId, @libraryId, @parentFolderId, @sortOrder)", parameters);
        return folderId;
    }

    public async Task UpdateFolder(string folderId, string libraryId, string parentFolderId, int order)
    {
        Dictionary<string, object?> parameters = new()
        {
            ["folderId"] = folderId,
            ["libraryId"] = libraryId,
            ["parentFolderId"] = parentFolderId,
            ["sortOrder"] = order,
        };
        // An unknown folderId matches no row and passes without an error.
        await sqliteData.ExecuteAsync("UPDATE Folders SET libraryId = @libraryId, parentFolderId = @parentFolderId, sortOrder = @sortOrder WHERE folderId = @folderId", parameters);
    }

    public async Task DeleteFolder(string folderId)
    {
        Dictionary<string, object?> parameters = new()
        {
            ["folderId"] = folderId,
        };
        // Notes go first so none are left pointing at a folder that no longer exists.
        await sqliteData.ExecuteAsync("DELETE FROM Notes WHERE folderId = @folderId", parameters);
        // This dictionary carries an extra null entry that the statement below never references.
        Dictionary<string, object?> detachParameters = new()
        {
            ["folderId"] = folderId,
            ["newParentFolderId"] = null,
        };
        // Child folders are lifted to the top level rather than deleted with their parent; their
        // own notes stay.
        await sqliteData.ExecuteAsync("UPDATE Folders SET parentFolderId = NULL WHERE parentFolderId = @folderId", detachParameters);
        Dictionary<string, object?> deleteParameters = new()
        {
            ["folderId"] = folderId,
        };
        // These three statements are separate calls, so a failure partway leaves the earlier steps
        // applied.
        await sqliteData.ExecuteAsync("DELETE FROM Folders WHERE folderId = @folderId", deleteParameters);
    }

    public Task<List<Dictionary<string, object?>>> GetAllFolders()
    {
        // Rows with equal sortOrder come back in no guaranteed order.
        return sqliteData.QueryAsync("SELECT folderId, libraryId, parentFolderId, sortOrder FROM Folders ORDER BY sortOrder", null);
    }

    /// <summary>
    /// The order is passed as a string here, unlike the int taken by AddFolder and UpdateFolder.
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
