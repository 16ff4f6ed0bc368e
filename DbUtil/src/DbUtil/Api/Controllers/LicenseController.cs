/*
 * Manages the application's license record over HTTP. The record is JSON kept in the app state
 * store under one key, and grace-state JSON is kept under another. Status and validation read
 * through a helper that falls back to a license.json file next to the binary and moves it into the
 * store on first read. Activation writes the record, clears grace state, and then enables or
 * disables rows in the SQLite user and connection tables by comparing their keys with the licensed
 * limits. Reverting deletes both entries and disables rows above ten. The database step is best
 * effort: its errors are logged and the request still succeeds.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using DbUtil.Entities;
using DbUtil.Entities.Responses;
using JalteRix.Data;

namespace DbUtil.Api.Controllers;

[ApiController]
[Route("v1/api/[controller]")]
[Authorize]
public class LicenseController : ControllerBase
{
    private readonly string _dbPath;
    private readonly IAppStateData _appState;
    private readonly ILogger<LicenseController> _logger;

    /// <summary>
    /// Store key holding the license JSON; deleting it, as RevertToFree does, makes GetStatus fall
    /// back to the Trial defaults.
    /// </summary>
    internal const string PlanConfigKey = "cfg.rt.p";
    /// <summary>
    /// Store key for the grace-state JSON written by SetGrace; Activate and RevertToFree both
    /// remove it.
    /// </summary>
    private const string GraceSettingKey = "cfg.rt.g";

    public LicenseController(IConfiguration configuration, IAppStateData appState, ILogger<LicenseController> logger)
    {
        _logger = logger;
        // SQLite file used by Activate and RevertToFree; Database:Path wins when set, otherwise
        // ApplicationSetup.SqliteDbPath is used.
        _dbPath = configuration.GetValue<string>("Database:Path") ?? ApplicationSetup.SqliteDbPath;
        _appState = appState;
    }

    /// <summary>
    /// Returns the stored license JSON, or null when neither the store nor license.json yields
    /// non-blank text. A non-blank file is copied into the store before it is deleted, so later
    /// calls read only from the store; a failed delete is ignored because the store entry now takes
    /// precedence.
    /// </summary>
    private async Task<string?> ReadStoredLicenseJsonAsync()
    {
        var json = await _appState.GetAsync(PlanConfigKey);
        if (!string.IsNullOrWhiteSpace(json)) return json;

        var licFile = Path.Combine(AppContext.BaseDirectory, "license.json");
        if (System.IO.File.Exists(licFile))
        {
            // Any failure while reading the file or writing the store is logged as a warning and
            // falls through to return null instead of failing the request.
            try
            {
                var text = await System.IO.File.ReadAllTextAsync(licFile);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    await _appState.UpsertAsync(PlanConfigKey, text);
                    try { System.IO.File.Delete(licFile); } catch {}
                    _logger.LogInformation("Migrated license.json; sidecar file removed");
                    return text;
                }
            }
            catch (Exception ex) { _logger.LogWarning(ex, "Could not read license.json for migration"); }
        }
        return null;
    }

    [HttpPost("validate")]
    [AllowAnonymous]
    public async Task<IActionResult> Validate([FromBody] LicenseValidateRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.LicenseKey))
            return BadRequest(new ErrorResponse("License key is required"));

        var json = await ReadStoredLicenseJsonAsync();
        if (!string.IsNullOrWhiteSpace(json)) {
            var obj = JsonSerializer.Deserialize<JsonElement>(json);
            // Matches only when the stored licenseKey equals the trimmed request key exactly,
            // including case; a record lacking plan, maxUsers or maxConnections then makes
            // GetProperty throw instead of returning a result.
            if (obj.TryGetProperty("licenseKey", out var k) && k.GetString() == request.LicenseKey.Trim()) {
                return Ok(new LicenseValidateResult { Valid=true, Plan=obj.GetProperty("plan").GetString(), MaxUsers=obj.GetProperty("maxUsers").GetInt32(), MaxConnections=obj.GetProperty("maxConnections").GetInt32() });
            }
        }
        // No stored license, a key mismatch, or a record without licenseKey all end here with HTTP
        // 200 and Valid=false.
        return Ok(new LicenseValidateResult { Valid=false, Error="Invalid license key" });
    }

    [HttpGet("status")]
    [AllowAnonymous]
    public async Task<IActionResult> GetStatus()
    {
        var json = await ReadStoredLicenseJsonAsync();
        // Stored JSON is returned verbatim, so its shape is whatever Activate serialized or
        // license.json held; otherwise a Trial response with limits of 10 is built.
        return !string.IsNullOrWhiteSpace(json) ? Content(json, "application/json") :
            Ok(new LicenseStatusResponse { Plan="Trial", MaxUsers=10, MaxConnections=10, Activated=false });
    }

    [HttpPost("activate")]
    [AllowAnonymous]
    public async Task<IActionResult> Activate([FromBody] LicenseActivateRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.LicenseKey))
            return BadRequest(new LicenseActivateResult { Success=false, Error="License key is required" });

        try
        {
            // Zero or negative limits become 999; for example MaxUsers=0 stores 999 while
            // MaxUsers=5 stores 5.
            var maxUsers = request.MaxUsers > 0 ? request.MaxUsers : 999;
            var maxConnections = request.MaxConnections > 0 ? request.MaxConnections : 999;
            var storedLicense = new StoredLicense
            {
                LicenseKey = request.LicenseKey.Trim(),
                Plan = request.Plan ?? "Full",
                MaxUsers = maxUsers,
                MaxConnections = maxConnections,
                CustomerName = request.CustomerName,
                ExpiresAt = request.ExpiresAt,
                ActivatedAt = DateTime.UtcNow.ToString("o"),
                Activated = true
            };

            // Camel-case naming yields the property names licenseKey, plan, maxUsers and
            // maxConnections, which are the names Validate reads back.
            var json = JsonSerializer.Serialize(storedLicense, JsonOpts);
            await _appState.UpsertAsync(PlanConfigKey, json);
            // Activation clears any grace state, so GetGrace returns {} afterwards.
            await _appState.DeleteAsync(GraceSettingKey);

            // These counts stay 0 if the database step fails; the license is already saved by
            // then, so the response still reports success.
            int usersReactivated = 0, usersDeactivated = 0, connsReactivated = 0, connsDeactivated = 0;
            // Limits are applied by key: with maxUsers=5, users with fldUsersKey 1 to 5 are set
            // active and 6 upward inactive. The <> conditions skip rows already in the target
            // state, so each count covers only rows actually changed.
            try
            {
                using var conn = new SqliteConnection($"Data Source={_dbPath}");
                await conn.OpenAsync();

                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE tblUsers SET fldUsersActive = 1 WHERE fldUsersKey <= $max AND fldUsersActive <> 1";
                cmd.Parameters.AddWithValue("$max", maxUsers);
                usersReactivated = await cmd.ExecuteNonQueryAsync();

                using var cmd2 = conn.CreateCommand();
                cmd2.CommandText = "UPDATE tblUsers SET fldUsersActive = 0 WHERE fldUsersKey > $max AND fldUsersActive <> 0";
                cmd2.Parameters.AddWithValue("$max", maxUsers);
                usersDeactivated = await cmd2.ExecuteNonQueryAsync();

                using var cmd3 = conn.CreateCommand();
                cmd3.CommandText = "UPDATE tblConn SET fldConnActive = 1 WHERE fldConnKey <= $max AND fldConnActive <> 1";
                cmd3.Parameters.AddWithValue("$max", maxConnections);
                connsReactivated = await cmd3.ExecuteNonQueryAsync();

                using var cmd4 = conn.CreateCommand();
                cmd4.CommandText = "UPDATE tblConn SET fldConnActive = 0 WHERE fldConnKey > $max AND fldConnActive <> 0";
                cmd4.Parameters.AddWithValue("$max", maxConnections);
                connsDeactivated = await cmd4.ExecuteNonQueryAsync();
            }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to toggle license resources"); }

            _logger.LogInformation("License activated via API: Max={Max}, UsersReactivated={UR}, UsersDeactivated={UD}, ConnsReactivated={CR}, ConnsDeactivated={CD}", maxUsers, maxConnections, usersReactivated, usersDeactivated, connsReactivated, connsDeactivated);

            return Ok(new LicenseActivateResult { Success=true, Message="License activated and resources updated", MaxUsers=maxUsers, MaxConnections=maxConnections, UsersReactivated=usersReactivated, UsersDeactivated=usersDeactivated, ConnectionsReactivated=connsReactivated, ConnectionsDeactivated=connsDeactivated });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "License activation failed");
            // Reached when building or saving the license fails; the exception message is returned
            // to the caller with status 500.
            return StatusCode(500, new LicenseActivateResult { Success=false, Error=ex.Message });
        }
    }

    [HttpGet("grace")]
    [AllowAnonymous]
    public async Task<IActionResult> GetGrace()
    {
        // Returns the raw grace JSON, or an empty object when none is stored.
        var json = await _appState.GetAsync(GraceSettingKey); return Content(string.IsNullOrWhiteSpace(json) ? "{}" : json, "application/json");
    }

    [HttpPost("grace")]
    [AllowAnonymous]
    public async Task<IActionResult> SetGrace([FromBody] JsonElement body)
    {
        // The body is stored as its raw JSON text without any check of its shape, and GetGrace
        // returns it unchanged.
        await _appState.UpsertAsync(GraceSettingKey, body.GetRawText());
        return Ok(new MessageResponse("Grace state updated"));
    }

    [HttpPost("revert-free")]
    [AllowAnonymous]
    public async Task<IActionResult> RevertToFree()
    {
        _logger.LogWarning("Reverting license to Free/Trial plan (resources remain disabled)", HttpContext.Connection.RemoteIpAddress?.ToString());
        // With both entries deleted, GetStatus reports Trial and GetGrace returns {}.
        await _appState.DeleteAsync(PlanConfigKey);
        await _appState.DeleteAsync(GraceSettingKey);
        int usersDeactivated = 0, connDeactivated = 0;
        try {
            using var conn = new SqliteConnection($"Data Source={_dbPath}"); await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // Only rows whose key exceeds the Trial limit of 10 are disabled; rows at or below 10
            // keep their current state and are not reactivated.
            cmd.CommandText = "UPDATE tblUsers SET fldUsersActive = 0 WHERE fldUsersKey > $max AND fldUsersActive <> 0"; cmd.Parameters.AddWithValue("$max", 10);
            usersDeactivated = await cmd.ExecuteNonQueryAsync();
            using var cmd2 = conn.CreateCommand();
            cmd2.CommandText = "UPDATE tblConn SET fldConnActive = 0 WHERE fldConnKey > $max AND fldConnActive <> 0"; cmd2.Parameters.AddWithValue("$max", 10);
            connDeactivated = await cmd2.ExecuteNonQueryAsync();
        } catch (Exception ex) { _logger.LogWarning(ex, "Revert toggle failed"); }
        // Reactivation counts are not set because this path never enables rows.
        return Ok(new LicenseActivateResult { Success=true, Message="Reverted to Trial plan", MaxUsers=10, MaxConnections=10, UsersDeactivated=usersDeactivated, ConnectionsDeactivated=connDeactivated });
    }

    /// <summary>
    /// Used by Activate when serializing StoredLicense into the store.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}
