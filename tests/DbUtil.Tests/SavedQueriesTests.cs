/*
 * Checks saved-query sharing with three clients: the shared user as owner, a second user created
 * here, and the admin. Personal queries are readable by their owner and the admin only, team
 * queries by everyone, and only the owner may change or delete them.
 */
using System.Net;
using System.Net.Http.Json;

namespace DbUtil.Tests;

[Collection(ApiCollection.Name)]
public class SavedQueriesTests(ApiFixture api)
{
    [Fact]
    public async Task Owners_share_update_and_delete_their_queries()
    {
        var other = ApiFixture.Json(await api.Admin.PostAsJsonAsync("/v1/api/users", new { email = "other@test", password = "pw" })).GetProperty("userId").GetString();
        // SignIn returns a client already signed in as the new account.
        var second = api.SignIn("other@test", "pw");
        try
        {
            async Task<string> Save(string title, bool isTeam) => ApiFixture.Json(await api.User.PostAsJsonAsync("/v1/api/saved-queries",
                new { title, queryText = "SELECT 1", isTeam })).GetProperty("queryId").GetString()!;
            string shared = await Save("shared", true);
            string own = await Save("own", false);
            async Task<List<string>> Titles(HttpClient client, string list) =>
                ApiFixture.Json(await client.GetAsync($"/v1/api/saved-queries/{list}")).EnumerateArray().Select(q => q.GetProperty("Title").GetString()!).ToList();

            // The owner's "my" list holds both queries; it is sorted since its order is not relied
            // on.
            Assert.Equal(["own", "shared"], (await Titles(api.User, "my")).Order());
            Assert.Equal(["shared"], await Titles(second, "team"));
            // A non-owner gets 404, not 403, for another user's personal query.
            Assert.Equal(HttpStatusCode.NotFound, (await second.GetAsync($"/v1/api/saved-queries/{own}")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await second.GetAsync($"/v1/api/saved-queries/{shared}")).StatusCode);
            foreach (var reader in new[] { api.User, api.Admin })
                foreach (var query in new[] { own, shared })
                    Assert.Equal(HttpStatusCode.OK, (await reader.GetAsync($"/v1/api/saved-queries/{query}")).StatusCode);
            // The admin's team list holds only the shared query, although the admin can open both
            // directly.
            var adminTeam = await Titles(api.Admin, "team");
            Assert.Contains("shared", adminTeam);
            Assert.DoesNotContain("own", adminTeam);
            // Being able to read a team query does not let the second user change or delete it.
            Assert.Equal(HttpStatusCode.Forbidden, (await second.PutAsJsonAsync($"/v1/api/saved-queries/{shared}", new { title = "x", queryText = "SELECT 2" })).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await second.DeleteAsync($"/v1/api/saved-queries/{shared}")).StatusCode);

            Assert.Equal(HttpStatusCode.OK, (await api.User.PutAsJsonAsync($"/v1/api/saved-queries/{shared}", new { title = "renamed", queryText = "SELECT 2", isTeam = true })).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await api.User.DeleteAsync($"/v1/api/saved-queries/{own}")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await api.User.GetAsync($"/v1/api/saved-queries/{own}")).StatusCode);
            Assert.Contains("renamed", await Titles(api.Admin, "team"));

            // An empty title or blank query text is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await api.User.PostAsJsonAsync("/v1/api/saved-queries", new { title = "", queryText = "SELECT 1" })).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await api.User.PostAsJsonAsync("/v1/api/saved-queries", new { title = "t", queryText = " " })).StatusCode);
            // Removes the shared query; own was already deleted above.
            await api.Admin.DeleteAsync($"/v1/api/saved-queries/{shared}");
        }
        finally
        {
            await api.Admin.DeleteAsync($"/v1/api/users/{other}");
        }
    }
}
