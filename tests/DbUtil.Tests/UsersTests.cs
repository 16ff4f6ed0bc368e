/*
 * Covers sign-in and the user lifecycle through the admin endpoints, and the trial cap on active
 * users. Login returns the raw sign-in response for status and body checks, while SignIn gives a
 * client already signed in as that user.
 */
using System.Net;
using System.Net.Http.Json;

namespace DbUtil.Tests;

[Collection(ApiCollection.Name)]
public class UsersTests(ApiFixture api)
{
    [Fact]
    public async Task Seeded_admin_signs_in_and_must_change_password_then_user_lifecycle_works()
    {
        var login = ApiFixture.Json(api.Login("admin@localhost", "admin"));
        Assert.True(login.GetProperty("isAdmin").GetBoolean());
        Assert.Equal(HttpStatusCode.Unauthorized, api.Login("admin@localhost", "wrong").StatusCode);

        var created = await api.Admin.PostAsJsonAsync("/v1/api/users", new { email = "life@test", password = "first" });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        string id = ApiFixture.Json(created).GetProperty("userId").GetString()!;
        // A second account with the same email is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.Admin.PostAsJsonAsync("/v1/api/users", new { email = "life@test", password = "x" })).StatusCode);

        var life = api.SignIn("life@test", "first");
        // A new user must change password; after change-password the flag is false at the next
        // login.
        Assert.True(ApiFixture.Json(api.Login("life@test", "first")).GetProperty("mustChangePassword").GetBoolean());
        Assert.Equal(HttpStatusCode.OK, (await life.PostAsJsonAsync("/v1/api/auth/change-password", new { newPassword = "second" })).StatusCode);
        Assert.False(ApiFixture.Json(api.Login("life@test", "second")).GetProperty("mustChangePassword").GetBoolean());
        Assert.Equal(HttpStatusCode.Forbidden, (await life.GetAsync("/v1/api/users")).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await api.Admin.PostAsJsonAsync($"/v1/api/users/{id}/reset-password", new { newPassword = "third" })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.Admin.PostAsJsonAsync("/v1/api/users/none/reset-password", new { newPassword = "x" })).StatusCode);

        // Setting isActive false blocks sign-in with the password reset just before, giving 401.
        Assert.Equal(HttpStatusCode.NoContent, (await api.Admin.PutAsJsonAsync($"/v1/api/users/{id}", new { displayName = "Life", isAdmin = false, isActive = false })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, api.Login("life@test", "third").StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await api.Admin.DeleteAsync($"/v1/api/users/{id}")).StatusCode);
    }

    [Fact]
    public async Task Active_users_are_limited_to_the_trial_limit()
    {
        var ids = new List<string>();
        try
        {
            HttpResponseMessage response;
            // Creates users until one is refused, stopping at 20 so the loop ends even if no cap
            // applies; emails use ids.Count, so each is unique.
            do
            {
                response = await api.Admin.PostAsJsonAsync("/v1/api/users", new { email = $"cap{ids.Count}@test", password = "pw" });
                if (response.StatusCode == HttpStatusCode.Created) ids.Add(ApiFixture.Json(response).GetProperty("userId").GetString()!);
            } while (response.StatusCode == HttpStatusCode.Created && ids.Count < 20);

            // The refusal must be 409, with exactly 10 active users, IsActive coming back as the
            // integer 1.
            Assert.Equal((HttpStatusCode)409, response.StatusCode);
            var users = ApiFixture.Json(await api.Admin.GetAsync("/v1/api/users"));
            Assert.Equal(10, users.EnumerateArray().Count(u => u.GetProperty("IsActive").GetInt32() == 1));
        }
        finally
        {
            // Every user created here is deleted, also when an assertion fails.
            foreach (var id in ids) await api.Admin.DeleteAsync($"/v1/api/users/{id}");
        }
    }
}
