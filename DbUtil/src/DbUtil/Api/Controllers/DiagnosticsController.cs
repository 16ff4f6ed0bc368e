/*
 * Serves a bounded excerpt of recent application log text over HTTP, but only to callers whose
 * claim matches a fixed value. The query inputs are clamped, and the log directory comes from
 * LoggingBootstrap. LogTail reads the lines inside the time window and trims them to a byte
 * budget. The slice goes back as a LogExcerptResponse, together with the window, the limit, the
 * configured level and the server version. A read failure becomes a 500 carrying the exception
 * message.
 */
using System.Reflection;
using App;
using Bootstrap;
using DbUtil.Entities;
using DbUtil.Entities.Responses;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace DbUtil.Api.Controllers;

[ApiController]
[Route("v1/api/[controller]")]
[Authorize] // diagnostics expose server internals — the handler re-checks the admin role
public class DiagnosticsController : ControllerBase
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<DiagnosticsController> _logger;

    public DiagnosticsController(IConfiguration configuration, ILogger<DiagnosticsController> logger)
    {
        _configuration = configuration;
        _logger = logger;
    }

    // Window of recent app log activity, limited by minutes and size
    [HttpGet("logs")]
    public IActionResult GetRecentLogs([FromQuery] int minutes = 30, [FromQuery] int maxKb = 10)
    {
        // Compares the claim named by StringTable.GetText92 with GetText93; a missing claim gives
        // null, which never matches, so the request is refused.
        if (User.FindFirst(StringTable.GetText92())?.Value != StringTable.GetText93())
        {
            return Forbid();
        }

        // Clamping turns bad query values into usable ones rather than rejecting them: minutes=0
        // becomes 1, minutes=5000 becomes 1440, and maxKb=1000 becomes 256, a 262144-byte cap.
        minutes = Math.Clamp(minutes, 1, 1440);
        maxKb = Math.Clamp(maxKb, 1, 256);

        string? logDir = LoggingBootstrap.GetLogDirectory();
        // now is captured once and passed to both LogTail calls, so reading and trimming share the
        // same window end.
        DateTimeOffset now = DateTimeOffset.Now;
        TimeSpan window = TimeSpan.FromMinutes(minutes);

        LogTail.LogSlice result;
        try
        {
            // With no log directory an empty LogSlice is used instead of an error, so the response
            // still carries its metadata with LogDirectory null.
            result = logDir == null
                ? new LogTail.LogSlice()
                : LogTail.BuildTail(LogTail.ReadRecentLines(logDir, now, window), now, window, maxKb * 1024);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, StringTable.GetText96());
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResponse(StringTable.GetText97() + ex.Message));
        }

        // Deliberately log only metadata and counts — never the returned text, which may contain diagnosed query text or user identifiers
        _logger.LogInformation(
            StringTable.GetText98(),
            User.FindFirst(StringTable.GetText94())?.Value, result.EntryCount, result.ByteCount);

        return Ok(new LogExcerptResponse
        {
            Text = result.Content,
            Entries = result.EntryCount,
            Bytes = result.ByteCount,
            Truncated = result.Truncated,
            From = result.FirstTimestamp?.ToString(StringTable.GetText89()),
            To = result.LastTimestamp?.ToString(StringTable.GetText89()),
            WindowMinutes = minutes,
            MaxBytes = maxKb * 1024,
            LogDirectory = logDir,
            MinimumLevel = _configuration[StringTable.GetText99()] ?? StringTable.GetText78(),
            ServerVersion = typeof(Program).Assembly.GetName().Version?.ToString(3)
        });
    }
}
