/*
 * Exercises the connection endpoints end to end through the shared ApiFixture: create, read,
 * update, duplicate, credential change, delete, passphrase export and import, connection-field
 * backfill for SQL Server strings, the saved-connection cap and the live connection test. Tests
 * delete what they create in finally blocks because all classes in ApiCollection share one app and
 * one store, and leftover rows would shift counts such as the cap. Some checks read persisted
 * state directly through api.Factory.Services instead of HTTP.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using JalteRix.Data;
using Microsoft.Extensions.DependencyInjection;

namespace DbUtil.Tests;

[Collection(ApiCollection.Name)]
public class ConnectionsTests(ApiFixture api)
{
    /// <summary>
    /// Holds a literal Password key, so tests can check that the word never appears in stored or
    /// exported form.
    /// </summary>
    private const string PgString = "Host=127.0.0.1;Database=exp;Username=u;Password=p";

    [Fact]
    public async Task Connections_are_stored_encrypted_updated_duplicated_and_deleted()
    {
        string id = api.CreateConnection("crud", 2, PgString);
        // Stays null until duplication succeeds, so the finally block deletes the copy only if it
        // exists.
        string? copy = null;
        try
        {
            // A fresh DI scope reads the raw Connections row; the typed string contains
            // "Password", so its absence shows the value is not kept as typed.
            using (var scope = api.Factory.Services.CreateScope())
            {
                var sqlite = scope.ServiceProvider.GetRequiredService<ISqliteData>();
                var stored = await sqlite.QueryAsync("SELECT ConnString FROM Connections WHERE ConnectionId = @Id", new() { ["Id"] = id });
                Assert.DoesNotContain("Password", stored[0]["ConnString"]!.ToString());
            }
            var details = ApiFixture.Json(await api.Admin.GetAsync($"/v1/api/connections/{id}/details"));
            Assert.Equal("crud", details.GetProperty("Name").GetString());
            // The details response carries metadata such as Name and ConnectionFields but never
            // the connection string itself.
            Assert.False(details.TryGetProperty("ConnString", out _));

            var update = new { name = "crud2", type = 2, connString = PgString, connectionFields = "{\"host\":\"h\"}", description = "d", timeoutSeconds = 20 };
            Assert.Equal(HttpStatusCode.NoContent, (await api.Admin.PutAsJsonAsync($"/v1/api/connections/{id}", update)).StatusCode);
            // Duplicating after the update checks that the copy takes the ConnectionFields set by
            // that update.
            var dup = await api.Admin.PostAsJsonAsync($"/v1/api/connections/{id}/duplicate", new { newName = "crud-copy" });
            copy = ApiFixture.Json(dup).GetProperty("connectionId").GetString();
            Assert.Equal("{\"host\":\"h\"}", ApiFixture.Json(await api.Admin.GetAsync($"/v1/api/connections/{copy}/details")).GetProperty("ConnectionFields").GetString());
            Assert.Equal(HttpStatusCode.OK, (await api.Admin.PutAsJsonAsync($"/v1/api/connections/{copy}/credentials", new { connString = PgString + "2" })).StatusCode);

            var all = ApiFixture.Json(await api.Admin.GetAsync("/v1/api/connections")).EnumerateArray().ToList();
            Assert.Contains(all, c => c.GetProperty("Name").GetString() == "crud2" && c.GetProperty("TimeoutSeconds").GetInt32() == 20);
            Assert.Contains(all, c => c.GetProperty("Name").GetString() == "crud-copy");
            Assert.Equal(HttpStatusCode.Forbidden, (await api.User.PostAsJsonAsync("/v1/api/connections", update)).StatusCode);
        }
        finally
        {
            api.DeleteConnection(id);
            if (copy != null) api.DeleteConnection(copy);
        }
        // Runs after finally, so a 404 here proves the delete helper removed the original.
        Assert.Equal(HttpStatusCode.NotFound, (await api.Admin.GetAsync($"/v1/api/connections/{id}/details")).StatusCode);
    }

    [Fact]
    public async Task Export_and_import_carry_connections_under_a_passphrase()
    {
        string id = api.CreateConnection("export-me", 2, PgString);
        // The export is taken before the row is deleted, so the import below has to recreate it;
        // the new row is then found again by name.
        var file = ApiFixture.Json(await api.Admin.PostAsJsonAsync("/v1/api/connections/export", new { passphrase = "secret-1" }));
        api.DeleteConnection(id);
        Assert.DoesNotContain("Password", file.GetRawText());

        var wrong = await api.Admin.PostAsJsonAsync("/v1/api/connections/import", new { passphrase = "secret-2", data = file });
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        Assert.Contains("Incorrect passphrase", await wrong.Content.ReadAsStringAsync());

        var imported = ApiFixture.Json(await api.Admin.PostAsJsonAsync("/v1/api/connections/import", new { passphrase = "secret-1", data = file }));
        Assert.Equal(1, imported.GetProperty("imported").GetInt32());
        var row = ApiFixture.Json(await api.Admin.GetAsync("/v1/api/connections")).EnumerateArray().Single(c => c.GetProperty("Name").GetString() == "export-me");
        string newId = row.GetProperty("ConnectionId").GetString()!;
        // IConnectionsSetupData returns the usable string, so equality with PgString shows the
        // round trip restores it exactly, password included.
        using (var scope = api.Factory.Services.CreateScope())
        {
            var record = await scope.ServiceProvider.GetRequiredService<IConnectionsSetupData>().GetByIdAsync(newId);
            Assert.Equal(PgString, record.ConnString);
        }
        api.DeleteConnection(newId);
    }

    [Fact]
    public async Task Legacy_sql_server_strings_get_their_connection_fields()
    {
        string id = api.CreateConnection("legacy-mssql", 0, "Data Source=srv;Initial Catalog=db1;User ID=u1;Password=p");
        try
        {
            var services = api.Factory.Services;
            // Runs the startup pass on a ConnectionsSetupData built from the app's own store and
            // encryption service; it derives ConnectionFields from the raw string, mapping Initial
            // Catalog to database and User ID to username, with no serviceName key.
            await new ConnectionsSetupData(services.GetRequiredService<ISqliteData>(), services.GetRequiredService<IEncryptionService>()).EncryptAndUpdateConnectionStrings();
            var details = ApiFixture.Json(await api.Admin.GetAsync($"/v1/api/connections/{id}/details"));
            var fields = JsonDocument.Parse(details.GetProperty("ConnectionFields").GetString()!).RootElement;
            Assert.Equal("db1", fields.GetProperty("database").GetString());
            Assert.Equal("u1", fields.GetProperty("username").GetString());
            Assert.False(fields.TryGetProperty("serviceName", out _));
        }
        finally
        {
            api.DeleteConnection(id);
        }
    }

    [Fact]
    public async Task Saved_connections_are_limited_to_the_trial_limit()
    {
        // The trial cap is 10: existing rows are counted and only the difference is created, e.g.
        // with 3 present Range(3, 7) adds cap-3 to cap-9 for a total of 10.
        int existing = ApiFixture.Json(await api.Admin.GetAsync("/v1/api/connections")).GetArrayLength();
        var ids = Enumerable.Range(existing, 10 - existing).Select(i => api.CreateConnection($"cap-{i}", 2, PgString)).ToList();
        try
        {
            var refused = await api.Admin.PostAsJsonAsync("/v1/api/connections", new { name = "cap-over", type = 2, connString = PgString });
            // The eleventh save is refused with 409 Conflict.
            Assert.Equal((HttpStatusCode)409, refused.StatusCode);
        }
        finally
        {
            ids.ForEach(api.DeleteConnection);
        }
    }

    [Fact]
    public async Task Connection_test_reports_success_or_the_driver_error()
    {
        string pg = ApiFixture.Server("DBUTIL_TEST_PG");
        var ok = ApiFixture.Json(await api.Admin.PostAsJsonAsync("/v1/api/connections/test", new { name = "t", type = 2, connString = pg }));
        Assert.Equal("ok", ok.GetProperty("status").GetString());

        // Swapping the password relies on the fixture string containing exactly Password=dbutil;
        // the driver's own error text comes back in message.
        var bad = ApiFixture.Json(await api.Admin.PostAsJsonAsync("/v1/api/connections/test", new { name = "t", type = 2, connString = pg.Replace("Password=dbutil", "Password=wrong") }));
        Assert.Equal("error", bad.GetProperty("status").GetString());
        Assert.Contains("password authentication failed", bad.GetProperty("message").GetString());
    }
}
