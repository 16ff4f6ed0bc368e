/*
 * Declares pinging Redis, listing up to limit keys that match a pattern, and reading one key's
 * value.
 */
using DbUtil.Entities;

namespace JalteRix.Data;

public interface IRedisData
{
    Task<bool> PingAsync(string connString);
    Task<List<RedisKeyInfo>> GetKeysAsync(string connString, string pattern = "*", int limit = 500);
    Task<RedisValueResult> GetValueAsync(string connString, string key);
}
