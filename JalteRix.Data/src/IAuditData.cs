/*
 * Declares audit logging against a separate logging database: checking it is reachable, inserting
 * entries, and reading them back filtered, searched and paged by limit and offset, with a count
 * taken over the same filters.
 */
using DbUtil.Entities;

namespace JalteRix.Data;

public interface IAuditData
{
    Exception? lastDbException { get; }
    Task<DbAccessStatus> LoggingDbIsAvailableAsync();
    Task InsertAsync(AuditEntry entry);
    Task<List<Dictionary<string, object?>>> GetLogsAsync(
        string? userEmail, string? connectionId, string? status,
        string? fromUtc, string? toUtc, int limit, int offset, string? search = null);
    Task<int> GetLogsCountAsync(
        string? userEmail, string? connectionId, string? status,
        string? fromUtc, string? toUtc, string? search = null);
}
