/*
 * Starts one API host for every test in the api collection, pointed at SQLite and log paths inside
 * a new temporary folder through environment variables. The constructor signs in the seeded admin,
 * creates a plain user through the API, signs that user in, and keeps both bearer-token clients.
 * The helpers wrap common calls: logging in, parsing JSON, creating and deleting connections, and
 * reading audit rows straight from audit.db. Dispose stops the host and removes the folder.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace DbUtil.Tests;

/// <summary>
/// One API host for all tests (the program keeps its database paths in static fields), on
/// databases in a temporary folder, with the seeded admin and one plain user signed in.
/// </summary>
public sealed class ApiFixture : IDisposable
{
    /// <summary>
    /// A fresh GUID per fixture keeps each run's databases apart from the others.
    /// </summary>
    public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "dbutil-tests-" + Guid.NewGuid().ToString("N"));
    public WebApplicationFactory<Bootstrap.Program> Factory { get; }
    public HttpClient Admin { get; }
    public HttpClient User { get; }
    public string UserId { get; }

    public ApiFixture()
    {
        Directory.CreateDirectory(DataDir);
        // Double underscores map to configuration sections, so Database__Path sets Database:Path.
        // All variables are set before the factory exists.
        Environment.SetEnvironmentVariable("Database__Path", Path.Combine(DataDir, "control.db"));
        Environment.SetEnvironmentVariable("Database__AuditPath", Path.Combine(DataDir, "audit.db"));
        Environment.SetEnvironmentVariable("Logging__Directory", Path.Combine(DataDir, "logs"));
        Environment.SetEnvironmentVariable("RateLimiting__Enabled", "false");
        Environment.SetEnvironmentVariable("PostgreSql__QueryTimeout", "30");
        Environment.SetEnvironmentVariable("MySql__QueryTimeoutSeconds", "30");
        Factory = new WebApplicationFactory<Bootstrap.Program>();
        // Blocking .Result calls are used because a constructor cannot await.
        Admin = SignIn("admin@localhost", "admin");
        var created = Admin.PostAsJsonAsync("/v1/api/users", new { email = "user@test", password = "user-pw" }).Result;
        // The new user's id is read from the creation response.
        UserId = Json(created).GetProperty("userId").GetString()!;
        User = SignIn("user@test", "user-pw");
    }

    /// <summary>
    /// Uses a fresh client without a token and returns the response unchecked, so tests can inspect
    /// failed logins.
    /// </summary>
    public HttpResponseMessage Login(string email, string password) =>
        Factory.CreateClient().PostAsJsonAsync("/v1/api/auth/login", new { email, password }).Result;

    public HttpClient SignIn(string email, string password)
    {
        var response = Login(email, password);
        response.EnsureSuccessStatusCode();
        var client = Factory.CreateClient();
        // Only this client carries the token. Clients from Factory.CreateClient() elsewhere start
        // without one.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Json(response).GetProperty("token").GetString());
        return client;
    }

    public static JsonElement Json(HttpResponseMessage response) =>
        JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement.Clone();

    /// <summary>Saves a connection as the admin and returns its id.</summary>
    public string CreateConnection(string name, int type, string connString)
    {
        var response = Admin.PostAsJsonAsync("/v1/api/connections", new { name, type, connString }).Result;
        Assert.Equal(System.Net.HttpStatusCode.Created, response.StatusCode);
        return Json(response).GetProperty("connectionId").GetString()!;
    }

    /// <summary>The audit rows of a connection, oldest first, as the given SQL expression over AuditLog.</summary>
    public List<string> Audited(string connectionId, string expression)
    {
        using var audit = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={Path.Combine(DataDir, "audit.db")}");
        audit.Open();
        var cmd = audit.CreateCommand();
        // The expression is pasted into the SQL text, while only the connection id is a bound
        // parameter. ORDER BY Id gives insertion order.
        cmd.CommandText = $"SELECT {expression} FROM AuditLog WHERE ConnectionId = @id ORDER BY Id";
        cmd.Parameters.AddWithValue("@id", connectionId);
        var rows = new List<string>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) rows.Add(reader.GetString(0));
        return rows;
    }

    public void DeleteConnection(string id) => Admin.DeleteAsync($"/v1/api/connections/{id}").Result.EnsureSuccessStatusCode();

    /// <summary>A connection string from the environment that .ci/services.sh sets up.</summary>
    public static string Server(string variable) =>
        Environment.GetEnvironmentVariable(variable) ?? throw new InvalidOperationException($"{variable} is not set; run .ci/services.sh");

    public void Dispose()
    {
        Factory.Dispose();
        // A folder that cannot be deleted is left in place rather than failing the test run.
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }
}

/// <summary>
/// Test classes marked with this collection name share one ApiFixture, and xUnit does not run them
/// in parallel with each other.
/// </summary>
[CollectionDefinition(Name)]
public class ApiCollection : ICollectionFixture<ApiFixture>
{
    public const string Name = "api";
}
