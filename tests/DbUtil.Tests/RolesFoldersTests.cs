/*
 * Checks role-based visibility of connections for the shared non-admin user, and the folder tree
 * built from folders and connections. Results are read back from the connection list and the tree
 * endpoint, whose top level holds connections outside any folder plus folders with their nested
 * folders and connections.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace DbUtil.Tests;

[Collection(ApiCollection.Name)]
public class RolesFoldersTests(ApiFixture api)
{
    /// <summary>
    /// Collects one string property, such as ConnectionId or folderId, from every object of a JSON
    /// array.
    /// </summary>
    private static List<string> Ids(JsonElement rows, string key) =>
        rows.EnumerateArray().Select(r => r.GetProperty(key).GetString()!).ToList();

    [Fact]
    public async Task A_user_sees_only_connections_granted_to_his_roles()
    {
        // These strings are never used to connect, so they carry no credentials.
        string granted = api.CreateConnection("roles-granted", 2, "Host=127.0.0.1;Database=a");
        string other = api.CreateConnection("roles-other", 2, "Host=127.0.0.1;Database=b");
        try
        {
            string role = ApiFixture.Json(await api.Admin.PostAsJsonAsync("/v1/api/roles", new { name = "readers" })).GetProperty("roleId").GetString()!;
            // A second role that is never granted, so only the readers grant can explain what the
            // user sees.
            await api.Admin.PostAsJsonAsync("/v1/api/roles", new { name = "writers" });
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Admin.PostAsJsonAsync("/v1/api/roles", new { name = " " })).StatusCode);

            await api.Admin.PostAsJsonAsync($"/v1/api/roles/user/{api.UserId}", new { roleId = role });
            // Only granted gets the role; other has none, so the user must not see it.
            await api.Admin.PutAsJsonAsync($"/v1/api/roles/connection/{granted}", new[] { role });

            var visible = Ids(ApiFixture.Json(await api.User.GetAsync("/v1/api/connections")), "ConnectionId");
            Assert.Contains(granted, visible);
            Assert.DoesNotContain(other, visible);
            // The user's tree holds exactly the granted connection at its top level.
            var tree = ApiFixture.Json(await api.User.GetAsync("/v1/api/connections/tree"));
            Assert.Equal([granted], Ids(tree.GetProperty("connections"), "ConnectionId"));
            Assert.Equal(HttpStatusCode.Forbidden, (await api.User.GetAsync("/v1/api/roles")).StatusCode);

            // Removing the role from the user hides the connection; re-granting and then deleting
            // the role hides it again, so deleting a role drops its grants too.
            await api.Admin.DeleteAsync($"/v1/api/roles/user/{api.UserId}/{role}");
            Assert.Empty(ApiFixture.Json(await api.User.GetAsync("/v1/api/connections")).EnumerateArray());
            await api.Admin.PostAsJsonAsync($"/v1/api/roles/user/{api.UserId}", new { roleId = role });
            await api.Admin.DeleteAsync($"/v1/api/roles/{role}");
            Assert.Empty(ApiFixture.Json(await api.User.GetAsync("/v1/api/connections")).EnumerateArray());
        }
        finally
        {
            api.DeleteConnection(granted);
            api.DeleteConnection(other);
        }
    }

    [Fact]
    public async Task Folders_hold_connections_and_release_them_when_deleted()
    {
        string conn = api.CreateConnection("folder-conn", 3, "Server=127.0.0.1;Database=a");
        try
        {
            string parent = ApiFixture.Json(await api.Admin.PostAsJsonAsync("/v1/api/folders", new { name = "Team" })).GetProperty("folderId").GetString()!;
            string sub = ApiFixture.Json(await api.Admin.PostAsJsonAsync("/v1/api/folders", new { name = "Reports", parentFolderId = parent })).GetProperty("folderId").GetString()!;
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Admin.PostAsJsonAsync("/v1/api/folders", new { name = "" })).StatusCode);
            // Moves the connection into the subfolder and renames the parent, so the tree must
            // show Team 2 with the connection one level down.
            await api.Admin.PutAsJsonAsync($"/v1/api/connections/{conn}/move", new { folderId = sub });
            await api.Admin.PutAsJsonAsync($"/v1/api/folders/{parent}", new { name = "Team 2" });

            var tree = ApiFixture.Json(await api.Admin.GetAsync("/v1/api/connections/tree"));
            var team = tree.GetProperty("folders").EnumerateArray().Single(f => f.GetProperty("folderId").GetString() == parent);
            Assert.Equal("Team 2", team.GetProperty("name").GetString());
            Assert.Equal([conn], Ids(team.GetProperty("folders")[0].GetProperty("connections"), "ConnectionId"));

            // The subfolder goes before the parent; afterwards the connection is listed at the
            // tree's top level rather than removed.
            await api.Admin.DeleteAsync($"/v1/api/folders/{sub}");
            await api.Admin.DeleteAsync($"/v1/api/folders/{parent}");
            tree = ApiFixture.Json(await api.Admin.GetAsync("/v1/api/connections/tree"));
            Assert.Contains(conn, Ids(tree.GetProperty("connections"), "ConnectionId"));
            Assert.DoesNotContain(parent, Ids(tree.GetProperty("folders"), "folderId"));
        }
        finally
        {
            api.DeleteConnection(conn);
        }
    }
}
