/*
 * Constant SQL, settings keys and matching patterns for the data classes, grouped by the class
 * that uses them. Many constants are aliases of SqlScripts statements, so a data class can keep
 * its own names while each statement is written once. The audit constants are fragments that are
 * joined into full statements.
 */
using JalteRix.Data.Setup;

namespace JalteRix.Data
{
    /// <summary>Settings keys and connection-string values used by PostGreSqlData.</summary>
    internal static class k
    {
        internal const string QrTimeout = "PostgreSql:QueryTimeout";
        internal const string CharsetKey = "Client Encoding";
        /// <summary>
        /// Begins with a semicolon so it can be appended to a connection string: "Host=h" becomes
        /// "Host=h;Client Encoding=UTF8".
        /// </summary>
        internal const string DbChsetVal = ";Client Encoding=UTF8";
    }

    /// <summary>Settings key, safety patterns and row limit used by OracleData and its parser.</summary>
    public static class OracleStatics
    {
        public const string QueryTimeoutConfigKey = "Oracle:QueryTimeoutMs";
        /// <summary>
        /// Matches a statement that starts, after any whitespace, with SELECT or WITH as a whole
        /// word; unless the caller passes IgnoreCase, a lower-case "select" does not match.
        /// </summary>
        public const string IsSafeSelectQueryPattern = @"^\s*(SELECT|WITH)\b";
        /// <summary>
        /// Each keyword pattern finds its word anywhere in the text, but \b keeps it from matching
        /// inside a longer identifier: \bDELETE\b finds "DELETE FROM t" but not "IS_DELETED".
        /// </summary>
        public const string IsSafeDropPattern = @"\bDROP\b";
        public const string IsSafeAlterPattern = @"\bALTER\b";
        public const string IsSafeDeletePattern = @"\bDELETE\b";
        public const string IsSafeInsertPattern = @"\bINSERT\b";
        public const string IsSafeUpdatePattern = @"\bUPDATE\b";
        public const string IsSafeTruncatePattern = @"\bTRUNCATE\b";
        /// <summary>
        /// The suffix starts with a space, so "SELECT * FROM t" becomes "SELECT * FROM t FETCH
        /// FIRST 1000 ROWS ONLY"; PaginationCheckKeyword is the text a statement contains once it
        /// already has such a clause.
        /// </summary>
        public const string PaginationCheckKeyword = "FETCH FIRST";
        public const string PaginationQuerySuffix = " FETCH FIRST 1000 ROWS ONLY";
    }

    /// <summary>Row and parameter names of the access-token rows kept in sys_access_token.</summary>
    public static class Columns
    {
        public const string AccessToken = "AccessToken";
    }

    public static class Sql
    {
        /// <summary>
        /// Access tokens are kept under the profile id in their own table, apart from the
        /// sys_app_state rows (licence plan and settings) that the token migration must not touch.
        /// </summary>
        public static class AppState
        {
            /// <summary>
            /// Holds one row per id; updated_at holds SQLite datetime('now') text, which is UTC.
            /// </summary>
            public const string CreateTable = "CREATE TABLE IF NOT EXISTS sys_access_token (id TEXT PRIMARY KEY, AccessToken TEXT, updated_at TEXT);";
            /// <summary>
            /// Inserts a new id, or on a duplicate id replaces the token and refreshes updated_at,
            /// so each id keeps a single row.
            /// </summary>
            public static string UpsertAccessToken() => "INSERT INTO sys_access_token (id, AccessToken, updated_at) VALUES (@id, @AccessToken, datetime('now')) ON CONFLICT(id) DO UPDATE SET AccessToken = excluded.AccessToken, updated_at = datetime('now');";
            public static string SelectAccessToken() => "SELECT id, AccessToken FROM sys_access_token WHERE id = @id;";
            public static string DeleteAll() => "DELETE FROM sys_access_token WHERE id = @id;";
            public static string SelectAllProfiles() => "SELECT id, AccessToken FROM sys_access_token;";
        }
    }

    /// <summary>Role SQL for RolesData; SqlScripts holds the statements.</summary>
    public static class SQLiteDBString
    {
        public const string InsertRoles = SqlScripts.InsertRole;
        public const string SelectRolesAll = SqlScripts.GetAllRoles;
        public const string SelectRoles = "SELECT RoleId, Name, Description, CreatedAt FROM Roles WHERE RoleId = @RoleId;";
        public const string DeleteUserRoles = SqlScripts.RemoveUserRole;
        public const string SelectRolesByAccount = SqlScripts.GetUserRoles;
        public const string InsertAccountRole = SqlScripts.AssignUserRole;
    }

    /// <summary>Audit database: file location and SQL used by AuditData.</summary>
    public static class AppConstants
    {
        public const string ConnectionPrefix = "Data Source=";
        public const string JalteRixDataFolder = "";
        /// <summary>
        /// Id and ExecutedAt fill themselves: ExecutedAt defaults to the UTC time as text, and
        /// RowsReturned and DurationMs default to 0.
        /// </summary>
        public const string SqlCreateAuditTable = @"
            CREATE TABLE IF NOT EXISTS AuditLog (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ExecutedAt TEXT NOT NULL DEFAULT (datetime('now')),
                UserId TEXT, UserEmail TEXT, ConnectionId TEXT, ConnectionName TEXT,
                QueryText TEXT, RowsReturned INTEGER NOT NULL DEFAULT 0, DurationMs INTEGER NOT NULL DEFAULT 0,
                Status TEXT, RejectionReason TEXT, IpAddress TEXT
            );";
        public const string SqlInsertAudit = @"
            INSERT INTO AuditLog (UserId, UserEmail, ConnectionId, ConnectionName, QueryText, RowsReturned, DurationMs, Status, RejectionReason, IpAddress)
            VALUES (@UserId, @UserEmail, @ConnectionId, @ConnectionName, @QueryText, @RowsReturned, @DurationMs, @Status, @RejectionReason, @IpAddress);";
        public const string SqlCountAuditBase = "SELECT COUNT(1) FROM AuditLog";
        public const string SqlLimitOne = " LIMIT 1;";
        public const string SqlPagedAuditBase = "SELECT Id, ExecutedAt, UserId, UserEmail, ConnectionId, ConnectionName, QueryText, RowsReturned, DurationMs, Status, RejectionReason, IpAddress FROM AuditLog";
        public const string SqlPagedAuditOrderBy = " ORDER BY Id DESC LIMIT @limit OFFSET @offset;";
        public const string SqlParamLimit = "@limit";
        public const string SqlParamOffset = "@offset";
        public const string SqlClauseUserEmail = "UserEmail = @userEmail";
        public const string SqlClauseConnectionId = "ConnectionId = @connectionId";
        public const string SqlClauseStatus = "Status = @status";
        /// <summary>
        /// These compare ExecutedAt as text, which orders correctly when the bounds use the same
        /// "YYYY-MM-DD HH:MM:SS" form as datetime('now').
        /// </summary>
        public const string SqlClauseFromDate = "ExecutedAt >= @fromUtc";
        public const string SqlClauseToDate = "ExecutedAt <= @toUtc";
        public const string SqlClauseSearch = "QueryText LIKE @search";
        public const string SqlSearchWildcard = "%";
        public const string SqlWhereEmpty = "";
        public const string SqlWhereClause = " WHERE ";
        public const string SqlWhereOperator = " AND ";
    }
}

namespace JalteRix.Data.Stores.ConnectionsSetup
{
    /// <summary>Connections SQL for ConnectionsSetupData; SqlScripts holds most statements.</summary>
    public static class SqlQueries
    {
        public const string InsertConnection = SqlScripts.InsertConnection;
        public const string UpdateConnection = SqlScripts.UpdateConnection;
        public const string UpdateConnectionString = SqlScripts.UpdateConnectionConnString;
        public const string DeleteConnection = SqlScripts.DeleteConnection;
        public const string SelectAllConnections = SqlScripts.GetAllConnections;
        public const string SelectConnection = SqlScripts.GetConnectionById;
        public const string SelectConnectionForExecution = SqlScripts.GetConnectionMetaById;
        public const string SelectConnectionDetails = SqlScripts.GetConnectionFlatById;
        /// <summary>
        /// Unlike the SqlScripts aliases above it, this lists every connection with its connection
        /// string and fields, ordered by Name.
        /// </summary>
        public const string SelectConnections = "SELECT ConnectionId, Name, Type, ConnString, ConnectionFields, Description, Environment, FolderId, TimeoutSeconds, MaxRows, IsActive FROM Connections ORDER BY Name;";
        public const string SelectConnectionByName = "SELECT ConnectionId FROM Connections WHERE Name = @Name;";
        public const string SelectConnectionsByFolder = "SELECT ConnectionId, Name, Type, Description, Environment, FolderId FROM Connections WHERE FolderId = @FolderId ORDER BY Name;";
        /// <summary>
        /// Returns 0 when the connection is not in that folder, and a positive count when it is.
        /// </summary>
        public const string CheckConnectionExists = "SELECT COUNT(1) FROM Connections WHERE FolderId = @FolderId AND ConnectionId = @ConnectionId;";
        /// <summary>
        /// Reads only the columns needed to rewrite ConnString and ConnectionFields for every
        /// connection.
        /// </summary>
        public const string SelectConnectionsForMigration = "SELECT ConnectionId, Type, ConnString, ConnectionFields FROM Connections;";
        /// <summary>
        /// Both updates set UpdatedAt to SQLite datetime('now') along with the changed column.
        /// </summary>
        public const string UpdateConnectionEncryption = "UPDATE Connections SET ConnString = @ConnString, UpdatedAt = datetime('now') WHERE ConnectionId = @ConnectionId;";
        public const string UpdateConnectionFields = "UPDATE Connections SET ConnectionFields = @ConnectionFields, UpdatedAt = datetime('now') WHERE ConnectionId = @ConnectionId;";
    }
}
