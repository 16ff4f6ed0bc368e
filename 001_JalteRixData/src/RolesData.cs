using DbUtil.Entities;

namespace JalteRix.Data
{
    /// <summary>
    /// Role data access; every method sends named parameters to a SQL text from SQLiteDBString
    /// through the shared ISqliteData helper.
    /// </summary>
    public class RolesData : IRolesData
    {
        private readonly ISqliteData _dbUtil;
        public RolesData(ISqliteData dbUtil)
        {
            _dbUtil = dbUtil;
        }
        public async Task<string> InsertAsync(string roleName, string description)
        {
            // The id is made here rather than by the database so it can be returned to the caller;
            // it is the Guid's default "D" string form.
            string sRoleId = Convert.ToString(Guid.NewGuid());
            var param = new Dictionary<string, object>() {
                {"@RoleId",sRoleId},{"@RoleName",roleName},{"@Description",description}
            };
            await _dbUtil.ExecuteAsync(SQLiteDBString.InsertRoles, param);
            return sRoleId;
        }

		/// <summary>
		/// Only the role id is passed, so the UpdateRoles text can set nothing from the caller.
		/// </summary>
		public async Task UpdateAsync(string roleId)
		{
			var param = new Dictionary<string, object>() {
				{"@RoleId",roleId}
			};
			await _dbUtil.ExecuteAsync(SQLiteDBString.UpdateRoles, param);
		}
		public async Task<List<Dictionary<string, object>>> SelectAsync()
		{
			// No parameters are needed for the full list, so null is passed.
			return await _dbUtil.QueryAsync(SQLiteDBString.SelectRolesAll, null);
		}
		public async Task<List<Dictionary<string, object>>> SelectAsync(string sGUID)
        {
            Dictionary<string, object> oDictionary = new Dictionary<string, object>() {
            {"@RoleId",sGUID}};
            return await _dbUtil.QueryAsync(SQLiteDBString.SelectRoles, oDictionary);
        }
        /// <summary>
        /// Removes one account's link to a role, not the role itself.
        /// </summary>
        public async Task Delete(string sRoleId, string accountId)
        {
            var param = new Dictionary<string, object>() {
                { "@RoleId",sRoleId},{"@AccountId",accountId}
            };
            await _dbUtil.ExecuteAsync(SQLiteDBString.DeleteUserRoles, param);
        }

		public async Task<List<Dictionary<string, object>>> SelectByAccountAsync(string accountId)
        {
            Dictionary<string, object> oDictionary = new Dictionary<string, object>() {
            {"@AccountId",accountId}};
            return await _dbUtil.QueryAsync(SQLiteDBString.SelectRolesByAccount, oDictionary);
        }

		/// <summary>
		/// Replaces the whole permission set: all rows for the role are deleted first, then each id
		/// is inserted one by one. An empty list leaves the role with no permissions. The steps are
		/// separate awaited calls here, so a failed insert leaves the role with only the
		/// permissions inserted before it.
		/// </summary>
		public async Task AddPermissionToRoleAsync(string roleId, List<string> permissionIds)
		{
			var param = new Dictionary<string, object>() {
				{"@RoleId",roleId},
			};
			//delete previous permissions
			await _dbUtil.ExecuteAsync(SQLiteDBString.DeleteRolePermissions, param);
			//insert new one
			foreach (var item in permissionIds)
			{
				await AddPermissionToRoleAsync(roleId, item);
			}
		}
		public async Task AddPermissionToRoleAsync(string roleId, string permissionId)
		{
			var param = new Dictionary<string, object>() {
				{"@RoleId",roleId},{"@PermissionId",permissionId}
			};
			await _dbUtil.ExecuteAsync(SQLiteDBString.InsertRolePermission, param);
		}

		public async Task AddAccount2RoleAsync(string accountId, string roleId)
		{
			var param = new Dictionary<string, object>() {
				{"@AccountId",accountId},{"@RoleId",roleId}
			};
			await _dbUtil.ExecuteAsync(SQLiteDBString.InsertAccountRole, param);
		}

		public async Task RemovePermissionFromRoleAsync(string roleId, string permissionId)
		{
			var param = new Dictionary<string, object>() {
				{"@RoleId",roleId},{"@PermissionId",permissionId}
			};
			await _dbUtil.ExecuteAsync(SQLiteDBString.DeleteRolePermission, param);
		}
	}
}
