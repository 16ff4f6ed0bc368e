/*
 * Offers two anonymous probes: a liveness reply with product name and version, and a setup status
 * that checks the control and audit databases. The name and version are read from assembly
 * attributes into static fields, falling back to StringTable values when an attribute is absent.
 * The setup probe reports the databases ready only when both are accessible, readable and
 * writable. It decides first setup from the user count, and only when the control database can be
 * read.
 */
using System.Reflection;
using App;
using DbUtil.Entities.Responses;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using JalteRix.Data;

namespace DbUtil.Api.Controllers;

[ApiController]
[Route("v1/api/[controller]")]
public class HealthController : ControllerBase
{
    /// <summary>
    /// Static initialisers run once per process, so the attribute lookups are not repeated on each
    /// request.
    /// </summary>
    private static readonly string ProductName = typeof(HealthController).Assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? StringTable.GetText50();
    private static readonly string ProductVersion = typeof(HealthController).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? StringTable.GetText101();

    [HttpGet]
    [AllowAnonymous]
    public IActionResult Get()
    {
        // The timestamp is UtcNow formatted with StringTable.GetText59, taken at the moment of the
        // request.
        return Ok(new HealthResponse
        {
            Status = StringTable.GetText100(),
            Service = ProductName,
            Version = ProductVersion,
            Timestamp = DateTime.UtcNow.ToString(StringTable.GetText59())
        });
    }

    // First-run detection together with the health of both databases
    [HttpGet("setup-status")]
    [AllowAnonymous]
    public async Task<IActionResult> GetSetupStatus(
        [FromServices] IUsersData usersData,
        [FromServices] ISqliteData controlDb,
        [FromServices] IAuditData auditDb)
    {
        // Each DB is checked independently so the caller sees which one is broken
        DbAccessStatus controlStatus = await controlDb.AppDbIsAvailableAsync();
        // The audit check starts only after the control check has completed, so the two run one
        // after the other.
        DbAccessStatus auditStatus = await auditDb.LoggingDbIsAvailableAsync();
        // Any one false among the six flags makes DatabasesReady false; for example, audit
        // CanWrite false alone is enough, while IsFirstSetup can still come back true.
        bool healthy =
            controlStatus.PathAccessible && controlStatus.CanRead && controlStatus.CanWrite &&
            auditStatus.PathAccessible && auditStatus.CanRead && auditStatus.CanWrite;

        bool isFirstSetup = false;

        if (controlStatus.CanRead)
        {
            try
            {
                // A count of 0 or 1 counts as first setup, while 2 users gives false; when control
                // CanRead is false this is skipped and the value stays false.
                isFirstSetup = await usersData.CountAsync() <= 1;
            }
            catch
            {
                // Could not determine; report false rather than failing the whole probe
            }
        }

        // Paths come from ApplicationSetup rather than from the status objects, and each LastError
        // is passed through so the caller sees that database's own error.
        return Ok(new SetupStatusResponse
        {
            IsFirstSetup = isFirstSetup,
            DatabasesReady = healthy,
            ControlDb = new DbHealth
            {
                Path = ApplicationSetup.SqliteDbPath,
                PathAccessible = controlStatus.PathAccessible,
                CanRead = controlStatus.CanRead,
                CanWrite = controlStatus.CanWrite,
                Error = controlStatus.LastError
            },
            AuditDb = new DbHealth
            {
                Path = ApplicationSetup.AuditDbPath,
                PathAccessible = auditStatus.PathAccessible,
                CanRead = auditStatus.CanRead,
                CanWrite = auditStatus.CanWrite,
                Error = auditStatus.LastError
            }
        });
    }
}
