using DbUtil.Entities;
using JalteRix.Data;

namespace JalteRix.Business;

public interface IAuditService
{
    Task LogAsync(AuditEntry entry);
}

/// <summary>Writes query audit rows to the audit database; a failing write is logged, not thrown.</summary>
public class AuditService(IAuditData auditData, ILogger<AuditService> logger) : IAuditService
{
    public async Task LogAsync(AuditEntry entry)
    {
        try
        {
            await auditData.InsertAsync(entry);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Audit write failed for connection {ConnectionId}", entry.ConnectionId);
        }
    }
}

public interface ISqliteService;

/// <summary>Registered by ApplicationSetup; nothing in the program calls a member of it.</summary>
public class SqliteService : ISqliteService;
