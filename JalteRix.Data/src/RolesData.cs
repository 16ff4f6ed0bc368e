/*
 * Creates, reads and deletes roles and links them to accounts and connections. The injected helper
 * is the only state the class keeps. Writes go through its ExecuteAsync and reads through its
 * QueryAsync, which returns rows as dictionaries keyed by column. Role ids are made here as GUID
 * strings, while account and connection ids come from callers. The bulk assignment calls the
 * single assignment once for each user.
 */
using JalteRix.Data.Setup;

namespace JalteRix.Data
{
    /// <summary>
    /// Role data access; every method sends named parameters to a SQL text from SQLiteDBString or SqlScripts
    /// through the shared ISqliteData helper.
    /// </summary>
    public class RolesData : IRolesData
    {
        private readonly ISqliteData _dbUtil;
        public RolesData(ISqliteData dbUtil)
        {
            _dbUtil = dbUtil;
        }
        public async Task<string> CreateAsync(string roleName, string? description)
        {
            // The id is made here rather than by the database, so it can be returned without
            // reading it back. A null description is passed through as the parameter value.
            string sRoleId = Convert.ToString(Guid.NewGuid());
            var param = new Dictionary<string, object>() {
                {"@RoleId",sRoleId},{"@Name",roleName},{"@Description",description}
            };
            await _dbUtil.ExecuteAsync(SQLiteDBString.InsertRoles, param);
            return sRoleId;
        }

		public async Task<List<Dictionary<string, object?>>> GetAllAsync()
		{
			// No parameters are sent for this query.
			return await _dbUtil.QueryAsync(SQLiteDBString.SelectRolesAll, null);
		}
		public async Task<List<Dictionary<string, object>>> SelectAsync(string sRoleId)
        {
            Dictionary<string, object> oDictionary = new Dictionary<string, object>() {
            {"@RoleId",sRoleId}};
            return await _dbUtil.QueryAsync(SQLiteDBString.SelectRoles, oDictionary);
        }
        public async Task RemoveUserRoleAsync(string accountId, string sRoleId)
        {
            // The account id binds to @UserId, the name the delete text uses.
            var param = new Dictionary<string, object>() {
                { "@RoleId",sRoleId},{"@UserId",accountId}
            };
            await _dbUtil.ExecuteAsync(SQLiteDBString.DeleteUserRoles, param);
        }

		public async Task<List<Dictionary<string, object?>>> GetUserRolesAsync(string accountId)
        {
            Dictionary<string, object> oDictionary = new Dictionary<string, object>() {
            {"@UserId",accountId}};
            return await _dbUtil.QueryAsync(SQLiteDBString.SelectRolesByAccount, oDictionary);
        }

		public async Task AssignUserRoleAsync(string accountId, string roleId)
		{
			var param = new Dictionary<string, object>() {
				{"@UserId",accountId},{"@RoleId",roleId}
			};
			await _dbUtil.ExecuteAsync(SQLiteDBString.InsertAccountRole, param);
		}

		/// <summary>
		/// These expression-bodied methods hand back the helper's task directly, so the caller must
		/// await it for the work to finish.
		/// </summary>
		public Task DeleteAsync(string roleId) =>
			_dbUtil.ExecuteAsync(SqlScripts.DeleteRole, new() { {"@RoleId",roleId} });

		public Task AssignConnectionRoleAsync(string connectionId, string roleId) =>
			_dbUtil.ExecuteAsync(SqlScripts.AssignConnectionRole, new() { {"@ConnectionId",connectionId},{"@RoleId",roleId} });

		public Task RemoveConnectionRoleAsync(string connectionId, string roleId) =>
			_dbUtil.ExecuteAsync(SqlScripts.RemoveConnectionRole, new() { {"@ConnectionId",connectionId},{"@RoleId",roleId} });

		public Task<List<Dictionary<string, object?>>> GetConnectionRolesAsync(string connectionId) =>
			_dbUtil.QueryAsync(SqlScripts.GetConnectionRoles, new() { {"@ConnectionId",connectionId} });

		public async Task AssignBulkUserRolesAsync(string roleId, List<string> userIds)
		{
			// Inserts run one at a time in list order. An empty list does nothing, and a repeated
			// id is sent again. A failure stops the loop, and this method does not undo the
			// earlier inserts.
			foreach (string userId in userIds)
				await AssignUserRoleAsync(userId, roleId);
		}
	}
}
