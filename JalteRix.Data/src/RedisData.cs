/*
 * Lists and reads Redis keys for inspection, with the server chosen per call by connection string.
 * Each public method gets a cached multiplexer from GetConnection and then queries the default
 * database. GetKeysAsync pages through one server's keys and adds each key's type and TTL.
 * GetValueAsync reads one key in the shape its type needs. Collections return at most 500
 * elements, while Size still reports the full count.
 */
using System.Collections.Concurrent;
using DbUtil.Entities;
using StackExchange.Redis;

namespace JalteRix.Data;

public class RedisData : IRedisData
{
    private readonly ConcurrentDictionary<string, Lazy<ConnectionMultiplexer>> _connections = new();

    private ConnectionMultiplexer GetConnection(string connectionString)
    {
        // One multiplexer per distinct connection string is kept for reuse and never disposed
        // here; the Lazy makes concurrent first callers share one.
        return _connections.GetOrAdd(connectionString, cs => new Lazy<ConnectionMultiplexer>(() =>
        {
            var options = ConfigurationOptions.Parse(cs);
            // Connect returns even when the server is unreachable and keeps retrying in the
            // background, so failures appear later as command errors.
            options.AbortOnConnectFail = false;
            options.ConnectTimeout = 10000;
            return ConnectionMultiplexer.Connect(options);
        })).Value;
    }

    public async Task<bool> PingAsync(string connectionString)
    {
        var redis = GetConnection(connectionString);
        var db = redis.GetDatabase();
        var pingResult = await db.PingAsync();
        // True only when the measured round trip is longer than zero.
        return pingResult.TotalMilliseconds > 0;
    }

    public async Task<List<RedisKeyInfo>> GetKeysAsync(string connectionString, string pattern = "*", int maxKeys = 500)
    {
        var redis = GetConnection(connectionString);
        // Only the first server endpoint is scanned, so keys held on any other endpoint are not
        // listed.
        var server = redis.GetServers().First();
        var db = redis.GetDatabase();

        var result = new List<RedisKeyInfo>();
        // Keys arrive lazily in pages of 100, so leaving the loop early stops further paging.
        var keys = server.KeysAsync(pattern: pattern, pageSize: 100);

        await foreach (var key in keys)
        {
            // Checked before adding, so the result never exceeds maxKeys; a maxKeys of 0 returns
            // an empty list after the first key is fetched.
            if (result.Count >= maxKeys)
                break;

            // Each key costs two more round trips, and a key removed since the scan reports type
            // none.
            var type = await db.KeyTypeAsync(key);
            var ttl = await db.KeyTimeToLiveAsync(key);

            result.Add(new RedisKeyInfo
            {
                Key = key.ToString(),
                Type = type.ToString().ToLower(),
                Ttl = ttl.HasValue && ttl.Value.TotalSeconds > 0 ? (long)ttl.Value.TotalSeconds : -1
            });
        }

        return result;
    }

    public async Task<RedisValueResult> GetValueAsync(string connectionString, string key)
    {
        var redis = GetConnection(connectionString);
        var db = redis.GetDatabase();
        var redisKey = new RedisKey(key);

        var type = await db.KeyTypeAsync(redisKey);
        var ttl = await db.KeyTimeToLiveAsync(redisKey);

        var result = new RedisValueResult
        {
            Key = key,
            Type = type.ToString().ToLower(),
            Ttl = ttl.HasValue && ttl.Value.TotalSeconds > 0 ? (long)ttl.Value.TotalSeconds : -1
        };

        switch (type)
        {
            case RedisType.String:
                var stringValue = await db.StringGetAsync(redisKey);
                result.Value = stringValue.ToString();
                result.Size = stringValue.Length();
                break;

            case RedisType.Hash:
                var hashEntries = await db.HashGetAllAsync(redisKey);
                result.Value = hashEntries.ToDictionary(h => h.Name.ToString(), h => h.Value.ToString());
                result.Size = hashEntries.Length;
                break;

            case RedisType.List:
                var listLength = await db.ListLengthAsync(redisKey);
                result.Size = listLength;
                // The stop index is inclusive: a list of 1200 items reads 0..499, and Size stays
                // 1200.
                var listItems = await db.ListRangeAsync(redisKey, 0, Math.Min(listLength, 500) - 1);
                result.Value = listItems.Select(x => x.ToString()).ToList();
                break;

            case RedisType.Set:
                var setMembers = await db.SetMembersAsync(redisKey);
                // All members are fetched from the server and trimmed to 500 here.
                result.Value = setMembers.Select(x => x.ToString()).Take(500).ToList();
                result.Size = setMembers.Length;
                break;

            case RedisType.SortedSet:
                var zsetLength = await db.SortedSetLengthAsync(redisKey);
                result.Size = zsetLength;
                // Ranks start from the lowest score, so these are the 500 lowest-scored members.
                var zsetMembers = await db.SortedSetRangeByRankWithScoresAsync(redisKey, 0, Math.Min(zsetLength, 500) - 1);
                result.Value = zsetMembers.Select(x => new SortedSetMember
                {
                    Member = x.Element.ToString(),
                    Score = x.Score
                }).ToList();
                break;

            default:
                // Missing keys and other types get no value, and Size is left unset.
                result.Value = null;
                break;
        }

        return result;
    }
}
