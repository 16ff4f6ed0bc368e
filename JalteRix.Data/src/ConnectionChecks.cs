using System.Collections.Concurrent;

namespace JalteRix.Data;

/// <summary>Opening checks of the SQL data classes, one per connection string.</summary>
internal static class ConnectionChecks
{
    /// <summary>
    /// Runs <paramref name="open"/> once per key. Concurrent callers share the attempt; a failed
    /// attempt is removed, so the next call for that key opens again.
    /// </summary>
    internal static async Task OpenOnceAsync(this ConcurrentDictionary<string, Lazy<Task>> checks, string key, Func<string, Task> open)
    {
        try { await checks.GetOrAdd(key, k => new Lazy<Task>(() => open(k), LazyThreadSafetyMode.ExecutionAndPublication)).Value; }
        catch { checks.TryRemove(key, out _); throw; }
    }
}
