/*
 * Runs queries through the API against live PostgreSQL and MySQL servers, checks that SQL Server
 * and Oracle connections reach a driver, and tests the query parsers directly. The role test
 * grants the shared user access through a role, runs reads, a failing read and refused writes,
 * then checks the audit rows and the table itself. Execute bypasses the API to set up the table
 * and count rows afterwards.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using JalteRix.Business.Parsers;
using JalteRix.Data;
using DbUtil.Entities.Responses;
using MySqlConnector;
using Npgsql;

namespace DbUtil.Tests;

[Collection(ApiCollection.Name)]
public class QueryTests(ApiFixture api)
{
    /// <summary>
    /// Recreates the two-row table, so each run starts from ids 1 and 2 whatever earlier runs left.
    /// </summary>
    private const string Setup = "DROP TABLE IF EXISTS q_items; CREATE TABLE q_items (id INT PRIMARY KEY, name VARCHAR(20)); INSERT INTO q_items VALUES (1, 'one'), (2, 'two');";

    [Theory]
    [InlineData(2, "DBUTIL_TEST_PG")]
    [InlineData(5, "DBUTIL_TEST_MYSQL")]
    public async Task A_granted_user_runs_selects_is_refused_writes_and_every_run_is_audited(int type, string server)
    {
        string connString = ApiFixture.Server(server);
        await Execute(type, connString, Setup);
        string id = api.CreateConnection($"query-{type}", type, connString);
        string role = ApiFixture.Json(await api.Admin.PostAsJsonAsync("/v1/api/roles", new { name = $"q-{type}" })).GetProperty("roleId").GetString()!;
        try
        {
            // Refused with 403 before any grant; this call adds no audit row, as the expected
            // status list below shows.
            Assert.Equal(HttpStatusCode.Forbidden, (await api.User.PostAsJsonAsync($"/v1/api/query/{id}", new { queryText = "SELECT 1" })).StatusCode);

            // The role goes to the user and is then set as the connection's role list, which is
            // what makes the connection reachable.
            await api.Admin.PostAsJsonAsync($"/v1/api/roles/user/{api.UserId}", new { roleId = role });
            await api.Admin.PutAsJsonAsync($"/v1/api/roles/connection/{id}", new[] { role });
            var rows = ApiFixture.Json(await api.User.PostAsJsonAsync($"/v1/api/query/{id}", new { queryText = "SELECT id, name FROM q_items ORDER BY id" }));
            Assert.Equal(["one", "two"], rows.EnumerateArray().Select(r => r.GetProperty("name").GetString()));
            // 64 rows, past the timeout setting of 30, and two columns named id.
            var crossed = ApiFixture.Json(await api.User.PostAsJsonAsync($"/v1/api/query/{id}", new { queryText = "SELECT a.id, b.id FROM q_items a, q_items b, q_items c, q_items d, q_items e, q_items f" }));
            Assert.Equal(64, crossed.GetArrayLength());
            Assert.Equal(["id", "id_1"], crossed[0].EnumerateObject().Select(p => p.Name));

            // A database error returns 500 with the driver's message, which names the missing
            // column.
            var failed = await api.User.PostAsJsonAsync($"/v1/api/query/{id}", new { queryText = "SELECT missing_column FROM q_items" });
            Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
            Assert.Contains("missing_column", await failed.Content.ReadAsStringAsync());

            // Validation reports the UPDATE as invalid without running it and adds no audit row.
            var validation = ApiFixture.Json(await api.User.PostAsJsonAsync($"/v1/api/query/{id}/validate", new { queryText = "UPDATE q_items SET name = 'x'" }));
            Assert.False(validation.GetProperty("valid").GetBoolean());
            // The DROP and the blank text are both refused with 400; the COUNT below shows the
            // table still holds its two rows.
            Assert.Equal(HttpStatusCode.BadRequest, (await api.User.PostAsJsonAsync($"/v1/api/query/{id}", new { queryText = "DROP TABLE q_items" })).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await api.User.PostAsJsonAsync($"/v1/api/query/{id}", new { queryText = " " })).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await api.User.PostAsJsonAsync("/v1/api/query/none", new { queryText = "SELECT 1" })).StatusCode);
            Assert.Equal(2L, await Execute(type, connString, "SELECT COUNT(*) FROM q_items"));

            // Five audit rows in order: two selects, the failed select, then the two refused
            // texts, each carrying the user's id.
            Assert.Equal(["Success", "Success", "Error", "Rejected", "Rejected"], api.Audited(id, "Status"));
            Assert.All(api.Audited(id, "UserId"), u => Assert.Equal(api.UserId, u));
        }
        finally
        {
            await api.Admin.DeleteAsync($"/v1/api/roles/user/{api.UserId}/{role}");
            await api.Admin.DeleteAsync($"/v1/api/roles/{role}");
            api.DeleteConnection(id);
        }
    }

    [Theory]
    [InlineData(2, "DBUTIL_TEST_PG", 5432)]
    [InlineData(5, "DBUTIL_TEST_MYSQL", 3306)]
    public async Task A_server_down_at_the_first_query_is_reached_once_it_is_up(int type, string server, int port)
    {
        // Binding port 0 lets the OS pick a free port, which is then released so nothing listens
        // there during the first query.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int free = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Relies on the fixture string containing Port=5432 or Port=3306, which is replaced by the
        // closed port.
        string id = api.CreateConnection($"outage-{type}", type, ApiFixture.Server(server).Replace($"Port={port}", $"Port={free}"));
        try
        {
            Assert.Equal(HttpStatusCode.InternalServerError, (await api.Admin.PostAsJsonAsync($"/v1/api/query/{id}", new { queryText = "SELECT 1 AS one" })).StatusCode);
            // Listens on that same port and relays each accepted socket both ways to the real
            // server, so the second query can succeed after the first failed on it.
            listener = new TcpListener(IPAddress.Loopback, free);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    var upstream = new TcpClient();
                    await upstream.ConnectAsync(IPAddress.Loopback, port);
                    _ = client.GetStream().CopyToAsync(upstream.GetStream());
                    _ = upstream.GetStream().CopyToAsync(client.GetStream());
                }
            });
            var rows = ApiFixture.Json(await api.Admin.PostAsJsonAsync($"/v1/api/query/{id}", new { queryText = "SELECT 1 AS one" }));
            Assert.Equal("1", rows[0].GetProperty("one").ToString());
        }
        finally
        {
            // Stopping the listener makes the pending accept fail, which ends the relay loop.
            listener.Stop();
            api.DeleteConnection(id);
        }
    }

    [Theory]
    [InlineData(0, "Server=127.0.0.1,1;Database=x;User ID=a;Password=b;Connect Timeout=2")]
    [InlineData(4, "Data Source=127.0.0.1:1/XE;User Id=a;Password=b;Connection Timeout=2")]
    public async Task Sql_server_and_oracle_queries_and_schema_reach_their_driver(int type, string connString)
    {
        string id = api.CreateConnection($"driver-{type}", type, connString);
        try
        {
            // Port 1 on loopback with a 2-second timeout cannot connect, so 500 or 408 is
            // accepted; a body without NotImplemented shows the request got to a real driver.
            var response = await api.Admin.PostAsJsonAsync($"/v1/api/query/{id}", new { queryText = "SELECT 1 AS one" });
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode is HttpStatusCode.InternalServerError or HttpStatusCode.RequestTimeout, body);
            Assert.DoesNotContain("NotImplemented", body);
            Assert.Equal(HttpStatusCode.InternalServerError, (await api.Admin.GetAsync($"/v1/api/connections/{id}/schema")).StatusCode);
        }
        finally
        {
            api.DeleteConnection(id);
        }
    }

    [Fact]
    public void Sql_parsers_allow_reads_refuse_writes_and_page_oracle()
    {
        var msSql = new MsSqlQueryParser(new MsSqlData(new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build()));
        IQueryParser[] parsers = [new PostgreSqlQueryParser(), new MySqlQueryParser(), new OracleQueryParser(), msSql];
        // Every parser must accept a plain SELECT and throw InvalidOperationException for a DELETE
        // or empty text.
        foreach (var parser in parsers)
        {
            parser.Validate(new QueryRequest { QueryText = "SELECT * FROM t" });
            Assert.Throws<InvalidOperationException>(() => parser.Validate(new QueryRequest { QueryText = "DELETE FROM t" }));
            Assert.Throws<InvalidOperationException>(() => parser.Validate(new QueryRequest { QueryText = "" }));
        }
        // Extra rules: PostgreSQL refuses a second statement after a semicolon, and the SQL Server
        // parser refuses the sys schema and EXEC.
        Assert.Throws<InvalidOperationException>(() => new PostgreSqlQueryParser().Validate(new QueryRequest { QueryText = "SELECT 1; DROP TABLE t" }));
        Assert.Throws<InvalidOperationException>(() => msSql.Validate(new QueryRequest { QueryText = "SELECT * FROM sys.objects" }));
        Assert.Throws<InvalidOperationException>(() => msSql.Validate(new QueryRequest { QueryText = "EXEC master..sp_configure" }));
        // Oracle drops the trailing semicolon and appends FETCH FIRST 1000 ROWS ONLY, but keeps a
        // query's own FETCH FIRST clause unchanged.
        Assert.Equal("SELECT * FROM t FETCH FIRST 1000 ROWS ONLY", new OracleQueryParser().Validate(new QueryRequest { QueryText = "SELECT * FROM t;" }));
        Assert.Equal("SELECT * FROM t FETCH FIRST 5 ROWS ONLY", new OracleQueryParser().Validate(new QueryRequest { QueryText = "SELECT * FROM t FETCH FIRST 5 ROWS ONLY" }));
    }

    /// <summary>
    /// Returns the first column of the first row, or null; type 2 goes through Npgsql and every
    /// other type through MySqlConnector.
    /// </summary>
    private static async Task<object?> Execute(int type, string connString, string sql)
    {
        if (type == 2)
        {
            await using var pg = new NpgsqlConnection(connString);
            await pg.OpenAsync();
            return await new NpgsqlCommand(sql, pg).ExecuteScalarAsync();
        }
        await using var my = new MySqlConnection(connString);
        await my.OpenAsync();
        return await new MySqlCommand(sql, my).ExecuteScalarAsync();
    }
}
