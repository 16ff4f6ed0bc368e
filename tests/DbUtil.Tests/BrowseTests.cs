/*
 * Integration tests that seed PostgreSQL, MySQL, Redis and MongoDB servers directly with their own
 * client libraries. Each then saves a connection through the admin client, reads schema, keys,
 * databases and filtered documents back through the API, and compares the results. Connection
 * strings come from environment variables through ApiFixture.Server, which throws when one is
 * unset. Each test that saves a connection deletes it in a finally block, so a failed assertion
 * doesn't leave it saved. Two tests need no server: one points at a port where nothing listens,
 * and the other calls MongoQueryParser directly.
 */
using System.Net;
using System.Net.Http.Json;
using DbUtil.Entities.Responses;
using JalteRix.Business.Parsers;
using MongoDB.Bson;
using MongoDB.Driver;
using MySqlConnector;
using Npgsql;
using StackExchange.Redis;

namespace DbUtil.Tests;

[Collection(ApiCollection.Name)]
public class BrowseTests(ApiFixture api)
{
    /// <summary>
    /// s_orders is dropped first because it references s_customers. Two customers are inserted and
    /// no orders, so s_orders reports zero rows. The tables are left behind and dropped again at
    /// the start of the next run.
    /// </summary>
    private const string Tables = "DROP TABLE IF EXISTS s_orders; DROP TABLE IF EXISTS s_customers; " +
        "CREATE TABLE s_customers (id INT PRIMARY KEY, name VARCHAR(20) NOT NULL); " +
        "CREATE TABLE s_orders (id INT PRIMARY KEY, customer_id INT REFERENCES s_customers(id), total DECIMAL(10,2)); " +
        "CREATE INDEX ix_s_orders_customer ON s_orders (customer_id); INSERT INTO s_customers VALUES (1, 'a'), (2, 'b');";

    /// <summary>
    /// Type 2 is PostgreSQL, with tables under "public". Type 3 is MySQL, whose schema is the
    /// database itself, "dbutil_test".
    /// </summary>
    [Theory]
    [InlineData(2, "DBUTIL_TEST_PG", "s_orders", "public")]
    [InlineData(3, "DBUTIL_TEST_MYSQL", "s_orders", "dbutil_test")]
    public async Task Schema_lists_tables_columns_table_info_and_objects(int type, string server, string table, string schema)
    {
        string connString = ApiFixture.Server(server);
        if (type == 2)
        {
            await using var pg = new NpgsqlConnection(connString);
            await pg.OpenAsync();
            await new NpgsqlCommand(Tables, pg).ExecuteNonQueryAsync();
        }
        else
        {
            await using var my = new MySqlConnection(connString);
            await my.OpenAsync();
            // MySQL ignores a column-level REFERENCES clause, so it gets a table-level FOREIGN KEY
            // instead. Without it, the FOREIGN KEY assertions would fail.
            await new MySqlCommand(Tables.Replace("customer_id INT REFERENCES s_customers(id)", "customer_id INT, FOREIGN KEY (customer_id) REFERENCES s_customers(id)"), my).ExecuteNonQueryAsync();
        }
        string id = api.CreateConnection($"schema-{type}", type, connString);
        string prefix = $"/v1/api/connections/{id}";
        // Whatever the assertions do, the finally block deletes only the saved connection, not the
        // tables.
        try
        {
            string schemaJson = await api.Admin.GetStringAsync($"{prefix}/schema");
            Assert.Contains("s_customers", schemaJson);
            Assert.Contains("s_orders", schemaJson);

            var columns = ApiFixture.Json(await api.Admin.GetAsync($"{prefix}/columns?table={table}")).EnumerateArray().ToList();
            // Columns are expected in declaration order.
            Assert.Equal(["id", "customer_id", "total"], columns.Select(c => c.GetProperty("name").GetString()));
            // The primary key id is NOT NULL, so it reports "NO". total has no constraint, so it
            // reports "YES".
            Assert.Equal("NO", columns[0].GetProperty("nullable").GetString());
            Assert.Equal("YES", columns[2].GetProperty("nullable").GetString());

            var info = ApiFixture.Json(await api.Admin.GetAsync($"{prefix}/table-info?table={table}"));
            // rowCount arrives as a string, and it is "0" because no orders were inserted.
            Assert.Equal("0", info.GetProperty("rowCount").GetString());
            var constraintTypes = info.GetProperty("constraints").EnumerateArray().Select(c => c.GetProperty("type").GetString()).ToList();
            Assert.Contains("PRIMARY KEY", constraintTypes);
            Assert.Contains("FOREIGN KEY", constraintTypes);
            // The only foreign key is customer_id.
            Assert.Single(info.GetProperty("foreignKeys").EnumerateArray());
            // Contains is used rather than an exact match, since the primary key's index may be
            // listed as well.
            Assert.Contains(info.GetProperty("indexes").EnumerateArray(), i => i.GetProperty("indexName").GetString()!.StartsWith("ix_"));

            var objects = ApiFixture.Json(await api.Admin.GetAsync($"{prefix}/schema-objects?schema={schema}"));
            Assert.Contains("s_orders", objects.GetProperty("tables").EnumerateArray().Select(t => t.GetString()));

            // Omitting the table parameter gives 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Admin.GetAsync($"{prefix}/columns")).StatusCode);
            var unknown = await api.Admin.GetAsync($"{prefix}/table-info?table=no_such_table");
            // An unknown table gives 500 with the table name in the body.
            Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
            Assert.Contains("no_such_table", await unknown.Content.ReadAsStringAsync());
        }
        finally
        {
            api.DeleteConnection(id);
        }
    }

    [Fact]
    public async Task Redis_keys_and_values_are_read_by_type()
    {
        string server = ApiFixture.Server("DBUTIL_TEST_REDIS");
        // The setup connection is disposed before the API is called.
        await using (var redis = await ConnectionMultiplexer.ConnectAsync(server))
        {
            var db = redis.GetDatabase();
            await db.StringSetAsync("t:str", "hello");
            // HSET and RPUSH add to existing keys, so without this delete, repeated runs would
            // grow t:list past two items.
            await db.KeyDeleteAsync(["t:hash", "t:list"]);
            await db.HashSetAsync("t:hash", [new HashEntry("a", "1"), new HashEntry("b", "2")]);
            await db.ListRightPushAsync("t:list", ["x", "y"]);
        }
        // The test endpoint checks a connection string without saving it.
        Assert.Equal("ok", ApiFixture.Json(await api.Admin.PostAsJsonAsync("/v1/api/connections/test", new { name = "r", type = 6, connString = server })).GetProperty("status").GetString());
        string id = api.CreateConnection("redis", 6, server);
        try
        {
            var keys = ApiFixture.Json(await api.Admin.GetAsync($"/v1/api/connections/{id}/redis/keys?pattern=t:*"));
            var types = keys.GetProperty("keys").EnumerateArray().ToDictionary(k => k.GetProperty("key").GetString()!, k => k.GetProperty("type").GetString());
            // The match is exact, so any other t: key on the server fails the test.
            Assert.Equal(new Dictionary<string, string?> { ["t:str"] = "string", ["t:hash"] = "hash", ["t:list"] = "list" }, types);

            Assert.Equal("hello", ApiFixture.Json(await api.Admin.GetAsync($"/v1/api/connections/{id}/redis/key?name=t:str")).GetProperty("value").GetString());
            // A hash comes back as an object of its fields, so field b reads "2".
            Assert.Equal("2", ApiFixture.Json(await api.Admin.GetAsync($"/v1/api/connections/{id}/redis/key?name=t:hash")).GetProperty("value").GetProperty("b").GetString());
            Assert.Equal(2, ApiFixture.Json(await api.Admin.GetAsync($"/v1/api/connections/{id}/redis/key?name=t:list")).GetProperty("value").GetArrayLength());
            // A missing key reports type "none" rather than an error.
            Assert.Equal("none", ApiFixture.Json(await api.Admin.GetAsync($"/v1/api/connections/{id}/redis/key?name=t:missing")).GetProperty("type").GetString());
            // An unknown connection id gives 404.
            Assert.Equal(HttpStatusCode.NotFound, (await api.Admin.GetAsync("/v1/api/connections/none/redis/keys")).StatusCode);
        }
        finally
        {
            api.DeleteConnection(id);
        }
    }

    [Fact]
    public async Task Mongo_databases_collections_and_filtered_finds_are_read_through_the_api()
    {
        string server = ApiFixture.Server("DBUTIL_TEST_MONGO");
        // Eight hex characters from a GUID give each run its own database.
        string database = "shop" + Guid.NewGuid().ToString("N")[..8];
        var db = new MongoClient(server).GetDatabase(database);
        // The quantities are 1, 5 and 9, so $gt 1 matches items b and c.
        await db.GetCollection<BsonDocument>("orders").InsertManyAsync(
            [new() { { "item", "a" }, { "qty", 1 } }, new() { { "item", "b" }, { "qty", 5 } }, new() { { "item", "c" }, { "qty", 9 } }]);
        await db.GetCollection<BsonDocument>("customers").InsertOneAsync(new() { { "name", "x" } });
        string id = api.CreateConnection("mongo-stub", 1, server);
        try
        {
            Assert.Contains(database, await api.Admin.GetFromJsonAsync<List<string>>($"/v1/api/connections/{id}/databases"));
            // Sorted before comparing, since listing order is not fixed.
            Assert.Equal(["customers", "orders"], (await api.Admin.GetFromJsonAsync<List<string>>($"/v1/api/connections/{id}/collections?database={database}"))!.Order());

            // mongo-query takes the filter as a JSON string.
            string filter = "{\"qty\": {\"$gt\": 1}}";
            var found = ApiFixture.Json(await api.Admin.PostAsJsonAsync($"/v1/api/connections/{id}/mongo-query", new { database, collection = "orders", filter }));
            // Two documents match, and item "a" (qty 1) must not appear.
            Assert.Equal(2, found.GetProperty("count").GetInt32());
            Assert.DoesNotContain("\"a\"", found.GetProperty("documents").ToString());
            // limit = 1 cuts the two matches to one.
            var limited = ApiFixture.Json(await api.Admin.PostAsJsonAsync($"/v1/api/connections/{id}/mongo-query", new { database, collection = "orders", filter, limit = 1 }));
            Assert.Equal(1, limited.GetProperty("count").GetInt32());

            // The query endpoint takes the filter as a JSON value rather than text and returns an
            // array of documents.
            var rows = ApiFixture.Json(await api.Admin.PostAsJsonAsync($"/v1/api/query/{id}", new { database, collection = "orders", filter = System.Text.Json.JsonDocument.Parse(filter).RootElement }));
            Assert.Equal(["b", "c"], rows.EnumerateArray().Select(r => r.GetProperty("item").GetString()).Order());
            // A $mod filter is expected to end in 500. It is audited as an error with zero rows.
            var unknown = await api.Admin.PostAsJsonAsync($"/v1/api/query/{id}", new { database, collection = "orders", filter = new { qty = new Dictionary<string, int[]> { ["$mod"] = [2, 1] } } });
            Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);

            // The test expects exactly two audit rows: the successful query returning two rows and
            // the failed $mod query. The listing and mongo-query calls add none.
            Assert.Equal(["Success:2", "Error:0"], api.Audited(id, "Status || ':' || RowsReturned"));
        }
        finally
        {
            api.DeleteConnection(id);
        }
    }

    [Fact]
    public async Task Mongo_endpoints_reach_the_driver_for_an_unreachable_server()
    {
        // Nothing listens on port 1, and the one-second timeouts make the driver fail quickly.
        string id = api.CreateConnection("mongo", 1, "mongodb://127.0.0.1:1/?serverSelectionTimeoutMS=1000&connectTimeoutMS=1000");
        try
        {
            var databases = await api.Admin.GetAsync($"/v1/api/connections/{id}/databases");
            Assert.Equal(HttpStatusCode.InternalServerError, databases.StatusCode);
            // The driver's error, which names the endpoint, reaches the response body.
            Assert.Contains("127.0.0.1:1", await databases.Content.ReadAsStringAsync());

            var forbidden = await api.Admin.PostAsJsonAsync($"/v1/api/connections/{id}/mongo-query", new { database = "d", collection = "c", filter = "{\"$where\": \"sleep(1)\"}" });
            // A 400 here, rather than the 500 the unreachable server gives, shows the $where
            // filter is refused before the driver is used.
            Assert.Equal(HttpStatusCode.BadRequest, forbidden.StatusCode);
            // Truncated JSON is also refused with 400.
            var malformed = await api.Admin.PostAsJsonAsync($"/v1/api/connections/{id}/mongo-query", new { database = "d", collection = "c", filter = "{\"a\": " });
            Assert.Equal(HttpStatusCode.BadRequest, malformed.StatusCode);
        }
        finally
        {
            api.DeleteConnection(id);
        }
    }

    [Fact]
    public void Mongo_filter_rules()
    {
        var parser = new MongoQueryParser();
        QueryRequest Request(object? filter) => new() { Database = "d", Collection = "c", Filter = filter };

        // A valid filter is returned as the same text.
        Assert.Equal("{\"age\": {\"$gt\": 3}}", parser.Validate(Request("{\"age\": {\"$gt\": 3}}")));
        // A null filter becomes "{}".
        Assert.Equal("{}", parser.Validate(Request(null)));
        Assert.Throws<InvalidOperationException>(() => parser.Validate(Request("{\"$where\": \"this.a > 1\"}")));
        // A nested $function key is refused just as a top-level $where is.
        Assert.Throws<InvalidOperationException>(() => parser.Validate(Request("{\"a\": {\"$function\": {}}}")));
        Assert.Throws<InvalidOperationException>(() => parser.Validate(Request("{\"a\": ")));
        // A request without a collection throws even when its filter is valid.
        Assert.Throws<InvalidOperationException>(() => parser.Validate(new QueryRequest { Database = "d", Filter = "{}" }));
    }
}
