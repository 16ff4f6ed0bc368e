/*
 * Holds the SQLite statements for the application's own store as string constants: table creation,
 * and reads and writes for connections, users, roles with their user and connection links,
 * folders, a key-value app-state table and saved queries. Every statement uses named @parameters
 * that the caller must bind. Timestamps are written with datetime('now'), which stores UTC text in
 * a fixed 'YYYY-MM-DD HH:MM:SS' form, so ordering by the text also orders by time. Tables refer to
 * each other only through plain TEXT ids with no foreign keys, so related rows stay consistent
 * only where a statement deletes or rewrites them explicitly.
 */
namespace JalteRix.Data.Setup;

public static class SqlScripts
{
    /// <summary>The core Connections table.</summary>
    public const string CreateConnectionsTable = @"
            CREATE TABLE IF NOT EXISTS Connections (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ConnectionId TEXT NOT NULL UNIQUE,
                Name TEXT NOT NULL UNIQUE,
                Type INTEGER NOT NULL,
                ConnString TEXT NOT NULL,
                ConnectionFields TEXT,
                Description TEXT,
                Environment TEXT DEFAULT 'production',
                FolderId TEXT,
                TimeoutSeconds INTEGER NOT NULL DEFAULT 30,
                MaxRows INTEGER NOT NULL DEFAULT 1000,
                IsActive INTEGER NOT NULL DEFAULT 1,
                NeedsPassword INTEGER NOT NULL DEFAULT 0,
                CreatedBy TEXT,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                UpdatedAt TEXT NOT NULL DEFAULT (datetime('now'))
            );
        ";

    /// <summary>
    /// Every column except IsActive is supplied, so a new row starts active from the column
    /// default. Because TimeoutSeconds and MaxRows are given explicitly, binding NULL to them fails
    /// the NOT NULL constraint rather than falling back to 30 and 1000, and a NULL Environment is
    /// stored as NULL, not 'production'. A repeated ConnectionId or Name fails the UNIQUE
    /// constraints.
    /// </summary>
    public const string InsertConnection = @"
            INSERT INTO Connections (ConnectionId, Name, Type, ConnString, ConnectionFields, Description, Environment, FolderId, TimeoutSeconds, MaxRows, NeedsPassword, CreatedBy, CreatedAt, UpdatedAt)
            VALUES (@ConnectionId, @Name, @Type, @ConnString, @ConnectionFields, @Description, @Environment, @FolderId, @TimeoutSeconds, @MaxRows, @NeedsPassword, @CreatedBy, datetime('now'), datetime('now'));
        ";

    /// <summary>
    /// ConnString is overwritten only by a non-empty value: NULL or '' keeps the stored string.
    /// ConnectionFields is kept only when NULL is passed, and an empty string does replace it. The
    /// other listed columns are always overwritten, even with NULL. NeedsPassword, CreatedBy and
    /// CreatedAt are not touched. An unknown ConnectionId updates zero rows without an error.
    /// </summary>
    public const string UpdateConnection = @"
            UPDATE Connections
            SET Name = @Name,
                Type = @Type,
                ConnString = CASE WHEN @ConnString IS NOT NULL AND @ConnString != '' THEN @ConnString ELSE ConnString END,
                ConnectionFields = CASE WHEN @ConnectionFields IS NOT NULL THEN @ConnectionFields ELSE ConnectionFields END,
                Description = @Description,
                Environment = @Environment,
                FolderId = @FolderId,
                TimeoutSeconds = @TimeoutSeconds,
                MaxRows = @MaxRows,
                IsActive = @IsActive,
                UpdatedAt = datetime('now')
            WHERE ConnectionId = @ConnectionId;
        ";

    /// <summary>
    /// Removes only the Connections row. Its ConnectionRoles rows stay until DeleteConnectionRoles
    /// runs with the same id, because nothing cascades.
    /// </summary>
    public const string DeleteConnection = @"
            DELETE FROM Connections WHERE ConnectionId = @ConnectionId;
        ";

    /// <summary>
    /// Returns NeedsPassword but not ConnectionFields or FolderId, unlike GetConnectionFlatById.
    /// Unlike GetConnectionMetaById, it also returns inactive connections.
    /// </summary>
    public const string GetConnectionById = @"
            SELECT ConnectionId, Name, Type, ConnString, Description, Environment, TimeoutSeconds, MaxRows, IsActive, NeedsPassword, CreatedBy, CreatedAt, UpdatedAt
            FROM Connections
            WHERE ConnectionId = @ConnectionId;
        ";

    /// <summary>全量列表 —— 不回密文连串的轻量摘要版本</summary>
    public const string GetAllConnections = @"
            SELECT ConnectionId, Name, Type, Description, Environment, FolderId, TimeoutSeconds, MaxRows, IsActive, NeedsPassword, CreatedBy, CreatedAt, UpdatedAt
            FROM Connections
            ORDER BY IsActive DESC, Name;
        ";

    /// <summary>
    /// Reaches connections through the role links, from ConnectionRoles to UserRoles for the given
    /// user. DISTINCT collapses duplicates when several of the user's roles grant the same
    /// connection. For example, roles A and B both linked to X give two joined rows but one result.
    /// Inactive connections are left out, and ConnString is not selected.
    /// </summary>
    public const string GetConnectionsForUserByRoles = @"
            SELECT DISTINCT c.ConnectionId, c.Name, c.Type, c.Description, c.Environment, c.FolderId, c.TimeoutSeconds, c.MaxRows, c.CreatedAt
            FROM Connections c
            INNER JOIN ConnectionRoles cr ON c.ConnectionId = cr.ConnectionId
            INNER JOIN UserRoles ur ON cr.RoleId = ur.RoleId
            WHERE ur.UserId = @UserId AND c.IsActive = 1
            ORDER BY c.Name;
        ";

    /// <summary>
    /// Only active connections match, so an inactive or unknown id yields no row. The connection
    /// string is returned together with the timeout, the row limit and NeedsPassword.
    /// </summary>
    public const string GetConnectionMetaById = @"
            SELECT ConnectionId, Name, Type, ConnString, TimeoutSeconds, MaxRows, NeedsPassword
            FROM Connections
            WHERE ConnectionId = @ConnectionId AND IsActive = 1;
        ";

    /// <summary>
    /// Includes ConnectionFields and FolderId but not NeedsPassword, and returns inactive rows too.
    /// </summary>
    public const string GetConnectionFlatById = @"
            SELECT ConnectionId, Name, Type, ConnString, ConnectionFields, Description, Environment, FolderId, TimeoutSeconds, MaxRows, IsActive, CreatedBy, CreatedAt, UpdatedAt
            FROM Connections
            WHERE ConnectionId = @ConnectionId;
        ";

    /// <summary>
    /// Counts matching role pairs instead of returning a flag, so the result can be above 1. A user
    /// holding two roles that both grant the connection gives 2, and 0 means the user shares no
    /// role with it. The connection's IsActive is not checked here.
    /// </summary>
    public const string CheckConnectionAccess = @"
            SELECT COUNT(1)
            FROM ConnectionRoles cr
            INNER JOIN UserRoles ur ON cr.RoleId = ur.RoleId
            WHERE cr.ConnectionId = @ConnectionId AND ur.UserId = @UserId;
        ";
    
    /// <summary>
    /// UserId is a text key supplied by the caller. Email is UNIQUE under SQLite's default
    /// case-sensitive comparison, so addresses that differ only in letter case are stored as
    /// different users. MustChangePassword defaults to 1, and LastLoginAt stays NULL until
    /// UpdateUserLastLogin runs.
    /// </summary>
    public const string CreateUsersTable = @"
            CREATE TABLE IF NOT EXISTS Users (
                UserId TEXT PRIMARY KEY,
                Email TEXT NOT NULL UNIQUE,
                PasswordHash TEXT NOT NULL,
                DisplayName TEXT,
                IsAdmin INTEGER NOT NULL DEFAULT 0,
                IsActive INTEGER NOT NULL DEFAULT 1,
                MustChangePassword INTEGER NOT NULL DEFAULT 1,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                LastLoginAt TEXT
            );
        ";

    /// <summary>
    /// IsActive and MustChangePassword are bound explicitly, so the table defaults for them do not
    /// apply. CreatedAt is set by the statement itself.
    /// </summary>
    public const string InsertUser = @"
            INSERT INTO Users (UserId, Email, PasswordHash, DisplayName, IsAdmin, IsActive, MustChangePassword, CreatedAt)
            VALUES (@UserId, @Email, @PasswordHash, @DisplayName, @IsAdmin, @IsActive, @MustChangePassword, datetime('now'));
        ";

    /// <summary>
    /// Matches the exact Email text and skips inactive users. A deactivated account is therefore
    /// not found by email, although GetUserById still returns it.
    /// </summary>
    public const string GetUserByEmail = @"
            SELECT UserId, Email, PasswordHash, DisplayName, IsAdmin, IsActive, MustChangePassword, CreatedAt, LastLoginAt
            FROM Users
            WHERE Email = @Email AND IsActive = 1;
        ";

    public const string GetUserById = @"
            SELECT UserId, Email, PasswordHash, DisplayName, IsAdmin, IsActive, MustChangePassword, CreatedAt, LastLoginAt
            FROM Users
            WHERE UserId = @UserId;
        ";

    /// <summary>
    /// Leaves out PasswordHash, which only the single-user reads return.
    /// </summary>
    public const string GetAllUsers = @"
            SELECT UserId, Email, DisplayName, IsAdmin, IsActive, MustChangePassword, CreatedAt, LastLoginAt
            FROM Users
            ORDER BY Email;
        ";

    /// <summary>
    /// Changes only the display name and the two flags. Email, the password hash and
    /// MustChangePassword stay as they are.
    /// </summary>
    public const string UpdateUser = @"
            UPDATE Users
            SET DisplayName = @DisplayName,
                IsAdmin = @IsAdmin,
                IsActive = @IsActive
            WHERE UserId = @UserId;
        ";

    /// <summary>
    /// Stores the new hash and sets MustChangePassword to 0. AdminResetUserPassword writes the same
    /// column but sets the flag back to 1.
    /// </summary>
    public const string UpdateUserPassword = @"
            UPDATE Users
            SET PasswordHash = @PasswordHash,
                MustChangePassword = 0
            WHERE UserId = @UserId;
        ";

    public const string AdminResetUserPassword = @"
            UPDATE Users
            SET PasswordHash = @PasswordHash,
                MustChangePassword = 1
            WHERE UserId = @UserId;
        ";

    /// <summary>
    /// Stamps the current UTC time on LastLoginAt. An unknown UserId changes nothing.
    /// </summary>
    public const string UpdateUserLastLogin = @"
            UPDATE Users SET LastLoginAt = datetime('now') WHERE UserId = @UserId;
        ";

    /// <summary>
    /// Counts every user row, inactive users included.
    /// </summary>
    public const string CountUsers = @"
            SELECT COUNT(1) FROM Users;
        ";

    /// <summary>
    /// Role names are UNIQUE, so creating a second role with an existing name fails.
    /// </summary>
    public const string CreateRolesTable = @"
            CREATE TABLE IF NOT EXISTS Roles (
                RoleId TEXT PRIMARY KEY,
                Name TEXT NOT NULL UNIQUE,
                Description TEXT,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now'))
            );
        ";

    /// <summary>
    /// RoleId is supplied by the caller, and CreatedAt is set by the statement.
    /// </summary>
    public const string InsertRole = @"
            INSERT INTO Roles (RoleId, Name, Description, CreatedAt)
            VALUES (@RoleId, @Name, @Description, datetime('now'));
        ";

    public const string GetAllRoles = @"
            SELECT RoleId, Name, Description, CreatedAt FROM Roles ORDER BY Name;
        ";

    /// <summary>
    /// Deleting a role also deletes its UserRoles and ConnectionRoles rows; there are no foreign
    /// keys to cascade.
    /// </summary>
    public const string DeleteRole = @"
            DELETE FROM UserRoles WHERE RoleId = @RoleId;
            DELETE FROM ConnectionRoles WHERE RoleId = @RoleId;
            DELETE FROM Roles WHERE RoleId = @RoleId;
        ";

    /// <summary>
    /// The composite primary key stops the same user-role pair from being stored twice. Neither
    /// column is checked against Users or Roles.
    /// </summary>
    public const string CreateUserRolesTable = @"
            CREATE TABLE IF NOT EXISTS UserRoles (
                UserId TEXT NOT NULL,
                RoleId TEXT NOT NULL,
                PRIMARY KEY (UserId, RoleId)
            );
        ";

    /// <summary>
    /// INSERT OR IGNORE turns a repeated assignment into a no-op instead of a primary-key error.
    /// Assigning the same pair twice, or within a bulk loop, does not fail.
    /// </summary>
    public const string AssignUserRole = @"
            INSERT OR IGNORE INTO UserRoles (UserId, RoleId) VALUES (@UserId, @RoleId);
        ";

    /// <summary>
    /// Removing a pair that is not stored affects zero rows and does not fail.
    /// </summary>
    public const string RemoveUserRole = @"
            DELETE FROM UserRoles WHERE UserId = @UserId AND RoleId = @RoleId;
        ";

    /// <summary>
    /// The inner join means a UserRoles row whose role id has no Roles row is not listed.
    /// </summary>
    public const string GetUserRoles = @"
            SELECT r.RoleId, r.Name, r.Description
            FROM Roles r
            INNER JOIN UserRoles ur ON r.RoleId = ur.RoleId
            WHERE ur.UserId = @UserId;
        ";

    /// <summary>
    /// Has the same shape as UserRoles: one row per connection-role pair, with no foreign keys.
    /// </summary>
    public const string CreateConnectionRolesTable = @"
            CREATE TABLE IF NOT EXISTS ConnectionRoles (
                ConnectionId TEXT NOT NULL,
                RoleId TEXT NOT NULL,
                PRIMARY KEY (ConnectionId, RoleId)
            );
        ";

    /// <summary>
    /// Repeated grants are ignored through the composite key rather than raising an error.
    /// </summary>
    public const string AssignConnectionRole = @"
            INSERT OR IGNORE INTO ConnectionRoles (ConnectionId, RoleId) VALUES (@ConnectionId, @RoleId);
        ";

    public const string RemoveConnectionRole = @"
            DELETE FROM ConnectionRoles WHERE ConnectionId = @ConnectionId AND RoleId = @RoleId;
        ";

    /// <summary>
    /// Like GetUserRoles, a grant pointing at a missing role is dropped by the inner join.
    /// </summary>
    public const string GetConnectionRoles = @"
            SELECT r.RoleId, r.Name, r.Description
            FROM Roles r
            INNER JOIN ConnectionRoles cr ON r.RoleId = cr.RoleId
            WHERE cr.ConnectionId = @ConnectionId;
        ";

    /// <summary>
    /// Removes every role grant of one connection in a single statement.
    /// </summary>
    public const string DeleteConnectionRoles = @"
            DELETE FROM ConnectionRoles WHERE ConnectionId = @ConnectionId;
        ";

    /// <summary>
    /// ParentFolderId links a folder to its parent by id, and NULL marks a top-level folder. Folder
    /// names are not unique, even under the same parent.
    /// </summary>
    public const string CreateFoldersTable = @"
            CREATE TABLE IF NOT EXISTS Folders (
                FolderId TEXT PRIMARY KEY,
                Name TEXT NOT NULL,
                ParentFolderId TEXT,
                SortOrder INTEGER NOT NULL DEFAULT 0,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now'))
            );
        ";

    /// <summary>
    /// The SavedQueries statements (SqlGetSavedQueries*, SqlInsertSavedQuery …) are at the end of this class.
    /// </summary>
    public const string CreateSavedQueriesTable = @"
            CREATE TABLE IF NOT EXISTS SavedQueries (
                QueryId TEXT PRIMARY KEY,
                Title TEXT NOT NULL,
                Description TEXT,
                QueryText TEXT NOT NULL,
                ConnectionId TEXT,
                IsTeam INTEGER NOT NULL DEFAULT 0,
                CreatedBy TEXT NOT NULL,
                CreatedByEmail TEXT,
                CreatedAt TEXT NOT NULL DEFAULT (datetime('now')),
                UpdatedAt TEXT NOT NULL DEFAULT (datetime('now'))
            );
        ";

    /// <summary>
    /// FolderId and SortOrder are supplied by the caller. Binding NULL to SortOrder fails its NOT
    /// NULL constraint instead of using the default 0.
    /// </summary>
    public const string InsertFolder = @"
            INSERT INTO Folders (FolderId, Name, ParentFolderId, SortOrder, CreatedAt)
            VALUES (@FolderId, @Name, @ParentFolderId, @SortOrder, datetime('now'));
        ";

    /// <summary>
    /// Moves a folder by rewriting its ParentFolderId, and NULL makes it top-level. An unknown
    /// FolderId updates nothing.
    /// </summary>
    public const string UpdateFolder = @"
            UPDATE Folders
            SET Name = @Name,
                ParentFolderId = @ParentFolderId,
                SortOrder = @SortOrder
            WHERE FolderId = @FolderId;
        ";

    /// <summary>
    /// Deletes only the folder row. Connections still pointing at it, and its child folders, are
    /// changed separately through ClearConnectionFolderAssignments and MoveFolderParent, which take
    /// the same id.
    /// </summary>
    public const string DeleteFolder = @"
            DELETE FROM Folders WHERE FolderId = @FolderId;
        ";

    /// <summary>
    /// Returns all folders as one flat list ordered by SortOrder and then Name across every level.
    /// The hierarchy exists only through ParentFolderId.
    /// </summary>
    public const string GetAllFolders = @"
            SELECT FolderId, Name, ParentFolderId, SortOrder, CreatedAt
            FROM Folders
            ORDER BY SortOrder, Name;
        ";

    /// <summary>
    /// Files one connection under a folder, and NULL takes it out of any folder. The folder id is
    /// not checked against Folders.
    /// </summary>
    public const string UpdateConnectionFolder = @"
            UPDATE Connections SET FolderId = @FolderId, UpdatedAt = datetime('now')
            WHERE ConnectionId = @ConnectionId;
        ";

    /// <summary>更新连串 + 重置 NeedsPassword —— 用于添加连接后密码已回填</summary>
    public const string UpdateConnectionConnString = @"
            UPDATE Connections
            SET ConnString = @ConnString,
                ConnectionFields = @ConnectionFields,
                NeedsPassword = 0,
                UpdatedAt = datetime('now')
            WHERE ConnectionId = @ConnectionId;
        ";

    public const string ClearConnectionFolderAssignments = @"
            UPDATE Connections SET FolderId = NULL, UpdatedAt = datetime('now')
            WHERE FolderId = @FolderId;
        ";

    public const string MoveFolderParent = @"
            UPDATE Folders SET ParentFolderId = @NewParentFolderId
            WHERE ParentFolderId = @FolderId;
        ";

    /// <summary>
    /// Stores key-value pairs. Because k is the primary key, each key holds at most one value, and
    /// v may be NULL.
    /// </summary>
    public const string CreateAppStateTable = @"
            CREATE TABLE IF NOT EXISTS sys_app_state (
                k TEXT PRIMARY KEY,
                v TEXT,
                updated_at TEXT NOT NULL DEFAULT (datetime('now'))
            );
        ";

    /// <summary>
    /// A new key is inserted. For an existing key, v is replaced by the proposed value through
    /// excluded.v and updated_at is refreshed, so two calls with the same key still leave one row.
    /// </summary>
    public const string UpsertAppState = @"
            INSERT INTO sys_app_state (k, v, updated_at)
            VALUES (@k, @v, datetime('now'))
            ON CONFLICT(k) DO UPDATE SET v = excluded.v, updated_at = datetime('now');
        ";

    /// <summary>
    /// Returns zero or one row. A missing key gives no row at all, while a key stored with NULL
    /// gives one row whose v is NULL.
    /// </summary>
    public const string GetAppState = @"
            SELECT v FROM sys_app_state WHERE k = @k;
        ";

    /// <summary>
    /// Deleting a key that is not stored affects zero rows.
    /// </summary>
    public const string DeleteAppState = @"
            DELETE FROM sys_app_state WHERE k = @k;
        ";

    /// <summary>
    /// Supplies the column list shared by every saved-query read. CreatedBy and CreatedByEmail are
    /// aliased to UserId and UserEmail, so readers see those names. The text ends without a space
    /// or semicolon, so each appended suffix starts with a space and supplies its own WHERE, ORDER
    /// BY and terminator.
    /// </summary>
    private const string SelectSavedQuery = @"
            SELECT QueryId, Title, Description, QueryText, ConnectionId, IsTeam, CreatedBy AS UserId,
                   CreatedByEmail AS UserEmail, CreatedAt, UpdatedAt
            FROM SavedQueries";

    /// <summary>
    /// Returns every query the user created, shared ones included, with the most recently updated
    /// first and Title breaking ties.
    /// </summary>
    public const string SqlGetSavedQueriesMy = SelectSavedQuery + " WHERE CreatedBy = @userId ORDER BY UpdatedAt DESC, Title;";

    /// <summary>
    /// The queries that other users share with the team.
    /// </summary>
    public const string SqlGetSavedQueriesTeam = SelectSavedQuery + " WHERE IsTeam = 1 AND CreatedBy <> @userId ORDER BY UpdatedAt DESC, Title;";

    /// <summary>
    /// The queries that every user shares with the team, the admin's own included.
    /// </summary>
    public const string SqlGetSavedQueriesAdmin = SelectSavedQuery + " WHERE IsTeam = 1 ORDER BY UpdatedAt DESC, Title;";

    /// <summary>
    /// One query, for its owner, for anyone when it is shared, and for an admin (@isAdmin = 1).
    /// </summary>
    public const string SqlGetSavedQueryById = SelectSavedQuery + " WHERE QueryId = @queryId AND (CreatedBy = @userId OR IsTeam = 1 OR @isAdmin = 1);";

    public const string SqlInsertSavedQuery = @"
            INSERT INTO SavedQueries (QueryId, Title, Description, QueryText, ConnectionId, IsTeam, CreatedBy, CreatedByEmail, CreatedAt, UpdatedAt)
            VALUES (@queryId, @title, @description, @queryText, @connectionId, @isTeam, @userId, @userEmail, datetime('now'), datetime('now'));
        ";

    /// <summary>
    /// Matches on QueryId alone and rewrites the editable columns. CreatedBy, CreatedByEmail and
    /// CreatedAt keep their inserted values, and an unknown id changes zero rows.
    /// </summary>
    public const string SqlUpdateSavedQuery = @"
            UPDATE SavedQueries
            SET Title = @title, Description = @description, QueryText = @queryText, ConnectionId = @connectionId,
                IsTeam = @isTeam, UpdatedAt = datetime('now')
            WHERE QueryId = @queryId;
        ";

    /// <summary>
    /// Deletes by id alone, and an unknown id affects zero rows.
    /// </summary>
    public const string SqlDeleteSavedQuery = @"
            DELETE FROM SavedQueries WHERE QueryId = @queryId;
        ";
}
