/*
 * Reads MongoDB databases, collections and documents for callers that name a connection string,
 * returning either a DataTable or indented JSON strings per document. Each public query method
 * first fetches a cached MongoClient for the connection string and awaits a shared one-time ping,
 * so the connection is checked before the query runs. A failed ping is dropped from the cache so a
 * later call pings again, while the client itself stays cached. Document reads apply an optional
 * JSON filter and stop at a row cap, either the configured one or one passed by the caller.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Driver;
using Microsoft.Extensions.Configuration;


namespace JalteRix.Data;

public class MongoData : IMongoData
{
    /// <summary>
    /// Row cap for GetStructureAsync, read once at construction with a default of 100.
    /// </summary>
    private readonly int rowLimit;
    /// <summary>
    /// One MongoClient per distinct connection string, shared by all methods and threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, MongoClient> clients = new();
    /// <summary>
    /// Per connection string, the single in-flight or finished ping; Lazy with
    /// ExecutionAndPublication makes concurrent callers share one PingAsync run.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task>> pingTasks = new();

    public MongoData(IConfiguration config)
    {
        rowLimit = config.GetValue<int>(a.cj.akd(), 100);
    }

    public async Task<DataTable> GetStructureAsync(string database, string collection, string? whereJson, string connString, CancellationToken ct = default)
    {
        var client = clients.GetOrAdd(connString, s => CreateClient(s, 3));
        // The lambda captures the client fetched above, so the ping runs against the cached client
        // for this connection string.
        var oncePing = pingTasks.GetOrAdd(connString, _ => new Lazy<Task>(() => PingAsync(client), LazyThreadSafetyMode.ExecutionAndPublication));
        try { await oncePing.Value.ConfigureAwait(false); }
        catch { pingTasks.TryRemove(connString, out _); throw; }

        // An empty or blank whereJson, or one that trims to the value from a.cj.akf(), means no
        // filter, so every document matches.
        FilterDefinition<BsonDocument> filter = (!string.IsNullOrWhiteSpace(whereJson) && whereJson.Trim() != a.cj.akf())
            ? new JsonFilterDefinition<BsonDocument>(whereJson!)
            : FilterDefinition<BsonDocument>.Empty;

        // Uses the configured rowLimit, not a limit passed by the caller.
        return await ReadTableAsync(filter, client, database, collection, rowLimit, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a client, retrying only transient failures; with maxTry 3 it sleeps 2s after attempt
    /// 1 and 4s after attempt 2, and a third failure propagates.
    /// </summary>
    static MongoClient CreateClient(string connString, int maxTry = 3)
    {
        TimeSpan delay = TimeSpan.FromSeconds(2);
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                return new MongoClient(connString);
            }
            // Common network errors (DNS/WAN) are tried again with a growing back-off
            catch (Exception ex) when (attempt < maxTry && IsTransient(ex))
            {
                // Blocks the calling thread, which may be a thread-pool thread inside a GetOrAdd
                // factory.
                Thread.Sleep(delay * attempt);
            }
        }
    }

    static bool IsTransient(Exception ex)
    {
        // Walks the whole InnerException chain, so a socket error wrapped in other exceptions
        // still counts as transient.
        for(var e = ex; e!=null; e=e.InnerException)
            if (e is System.Net.Sockets.SocketException || e.GetType().FullName==a.cj.ake()) return true;
        return false;
    }

    /* ---------- Helpers ---------- */

    static async Task PingAsync(MongoClient client)
    {
        // Runs a command on a fixed database; any server or network error surfaces as the awaited
        // task's exception.
        var db = client.GetDatabase(a.cj.aoy());
        await db.RunCommandAsync<BsonDocument>(new BsonDocument(a.cj.aoz(), 1));
    }

    /// <summary>
    /// Returns true for a missing or no-filter whereJson, and false as soon as either pattern
    /// matches, ignoring case.
    /// </summary>
    public static bool __n52971bcba71a75792dbd36ac(string? whereJson)
    {
        if (string.IsNullOrWhiteSpace(whereJson) || whereJson.Trim() == a.cj.akf()) return true;
        if (Regex.IsMatch(whereJson, a.cj.akg(), RegexOptions.IgnoreCase)) return false;
        if (Regex.IsMatch(whereJson, a.cj.akh(), RegexOptions.IgnoreCase)) return false;
        return true;
    }


    /// <summary>
    /// Case-insensitive prefix check only; the rest of the string is not validated.
    /// </summary>
    public bool IsMongoConnString(string connString) =>
        connString.StartsWith("mongodb://", StringComparison.OrdinalIgnoreCase)
        || connString.StartsWith("mongodb+srv://", StringComparison.OrdinalIgnoreCase);

    static object ToCellValue(BsonValue? v)
    {
        if (v == null || v.IsBsonNull) return DBNull.Value;
        // Nested documents and arrays become JSON text so each fits in a single cell.
        if (v.IsBsonDocument || v.IsBsonArray) return v.ToJson();
        return BsonTypeMapper.MapToDotNetValue(v) ?? DBNull.Value;
    }

    /// <summary>
    /// Columns come from the first document's field names only; later fields not in that set are
    /// skipped, and missing fields stay DBNull.
    /// </summary>
    static async Task<DataTable> ReadTableAsync(
        FilterDefinition<BsonDocument> filter, MongoClient client, string database, string collection, int maxRows, CancellationToken ct)
    {
        var coll = client.GetDatabase(database).GetCollection<BsonDocument>(collection);
        var table = new DataTable();
        bool columnsBuilt = false;
        int rowCount = 0;

        var options = new FindOptions<BsonDocument>
        {
            BatchSize = Math.Min(maxRows, 500)   // <= 500; the loop still stops at maxRows
        };

        using var cursor = await coll.FindAsync(filter, options, ct);

        while (await cursor.MoveNextAsync(ct))
        {
            foreach (var doc in cursor.Current)
            {
                // Checked before each add, so maxRows 0 yields an empty table without columns.
                if (rowCount >= maxRows) break;

                if (!columnsBuilt)
                {
                    foreach (var e in doc) table.Columns.Add(e.Name);
                    columnsBuilt = true;
                }

                var row = table.NewRow();
                foreach (var e in doc)
                    if (table.Columns.Contains(e.Name))
                        row[e.Name] = ToCellValue(e.Value);

                table.Rows.Add(row);
                rowCount++;
            }
            // Also leaves the outer loop so no further batch is fetched once the cap is reached.
            if (rowCount >= maxRows) break;
        }
        return table;
    }

    public async Task<List<string>> GetDatabasesAsync(string connString)
    {
        var client = clients.GetOrAdd(connString, s => CreateClient(s, 3));
        var oncePing = pingTasks.GetOrAdd(connString, _ => new Lazy<Task>(() => PingAsync(client), LazyThreadSafetyMode.ExecutionAndPublication));
        try { await oncePing.Value; }
        catch { pingTasks.TryRemove(connString, out _); throw; }

        var cursor = await client.ListDatabaseNamesAsync();
        return await cursor.ToListAsync();
    }
    public async Task<List<string>> GetCollectionsAsync(string database, string connString)
    {
        var client = clients.GetOrAdd(connString, s => CreateClient(s, 3));
        var oncePing = pingTasks.GetOrAdd(connString, _ => new Lazy<Task>(() => PingAsync(client), LazyThreadSafetyMode.ExecutionAndPublication));
        try { await oncePing.Value; }
        catch { pingTasks.TryRemove(connString, out _); throw; }

        var db = client.GetDatabase(database);
        var cursor = await db.ListCollectionNamesAsync();
        return await cursor.ToListAsync();
    }


    /// <summary>
    /// Unlike GetStructureAsync, the cap is the caller's limitRows; each matched document becomes
    /// one indented JSON string, e.g. limitRows 3 returns at most 3 strings.
    /// </summary>
    public async Task<List<string>> ExecuteAsync(
        string databaseName, string collectionName, string whereJson, string connString, int limitRows, CancellationToken ct = default)
    {
        var client = clients.GetOrAdd(connString, s => CreateClient(s, 3));
        var oncePing = pingTasks.GetOrAdd(connString, _ => new Lazy<Task>(() => PingAsync(client), LazyThreadSafetyMode.ExecutionAndPublication));
        try { await oncePing.Value.ConfigureAwait(false); } catch { pingTasks.TryRemove(connString, out _); throw; }

        FilterDefinition<BsonDocument> filter = (!string.IsNullOrWhiteSpace(whereJson) && whereJson.Trim() != a.cj.akf())
            ? new JsonFilterDefinition<BsonDocument>(whereJson!)
            : FilterDefinition<BsonDocument>.Empty;

        var coll = client.GetDatabase(databaseName).GetCollection<BsonDocument>(collectionName);
        var results = new List<string>();

        // For limitRows 1000 the batch size is 500, so about two batches are read before the loop
        // stops.
        var options = new FindOptions<BsonDocument> { BatchSize = Math.Min(limitRows, 500) };

        using var cursor = await coll.FindAsync(filter, options, ct).ConfigureAwait(false);
        while (await cursor.MoveNextAsync(ct).ConfigureAwait(false))
        {
            foreach (var doc in cursor.Current)
            {
                if (results.Count >= limitRows) break;
                results.Add(doc.ToJson(new JsonWriterSettings { Indent = true }));
            }
            if (results.Count >= limitRows) break;
        }
        return results;
    }
}
