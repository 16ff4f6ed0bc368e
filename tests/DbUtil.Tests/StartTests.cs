/*
 * Checks that the app starts with both databases ready, that rerunning SQLite setup keeps stored
 * settings, and that plaintext access tokens are migrated to encrypted form yet still read back as
 * plain text.
 */
using System.Net;
using JalteRix.Data;
using JalteRix.Data.Setup;
using Microsoft.Extensions.DependencyInjection;

namespace DbUtil.Tests;

[Collection(ApiCollection.Name)]
public class StartTests(ApiFixture api)
{
    [Fact]
    public async Task Starts_and_reports_both_databases_ready()
    {
        var client = api.Factory.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/v1/api/health")).StatusCode);

        var status = ApiFixture.Json(await client.GetAsync("/v1/api/health/setup-status"));
        Assert.True(status.GetProperty("databasesReady").GetBoolean());
        Assert.True(status.GetProperty("auditDb").GetProperty("canWrite").GetBoolean());
    }

    [Fact]
    public async Task Stored_settings_survive_a_start_and_plain_tokens_are_migrated_encrypted()
    {
        var sqlite = api.Factory.Services.GetRequiredService<ISqliteData>();
        var encryption = api.Factory.Services.GetRequiredService<IEncryptionService>();
        await sqlite.ExecuteAsync("INSERT OR REPLACE INTO sys_app_property (k, v) VALUES ('theme', 'dark');");
        // Runs setup again over the live store; the theme row written just before must survive it.
        await SqlLiteSetup.Initialize(sqlite);
        Assert.Equal("dark", (await sqlite.QueryAsync("SELECT v FROM sys_app_property WHERE k = 'theme';"))[0]["v"]);

        var appState = new AppStateData(sqlite, encryption);
        await sqlite.ExecuteAsync(Sql.AppState.UpsertAccessToken(), new() { ["id"] = "profile-1", ["AccessToken"] = "plain-token" });
        // Expects exactly one migrated token, the one just written, so the store may hold no other
        // plaintext token.
        Assert.Equal(1, await appState.MigratePlaintextTokensAsync());
        Assert.True(encryption.IsEncrypted((await sqlite.QueryAsync(Sql.AppState.SelectAccessToken(), new() { ["id"] = "profile-1" }))[0]["AccessToken"]!.ToString()!));
        // GetTokenAsync decrypts the stored value back to the original text.
        Assert.Equal("plain-token", await appState.GetTokenAsync("profile-1"));
        await appState.ClearTokenAsync("profile-1");
    }
}
