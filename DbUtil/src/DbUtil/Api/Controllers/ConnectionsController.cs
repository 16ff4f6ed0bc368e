/*
 * Serves the HTTP endpoints that manage saved database connections: listing them, describing them,
 * testing them, creating, updating, duplicating and deleting them, setting credentials, and
 * exporting or importing them with their folders. Every action reads the caller's identity from
 * the "role" and "userid" claims, and every action except the listing and the setup metadata
 * refuses callers whose role is not admin. Storage and encryption are left to the connection and
 * folder services. Create, duplicate and import all pass through one shared limit check before
 * anything is written. Export encrypts each connection string under a caller-supplied passphrase,
 * and import decrypts it again, rebuilding the folder tree before the connections are placed into
 * it.
 */
using System.Security.Claims;
using Bootstrap;
using DbUtil.Entities;
using DbUtil.Entities.enums;
using DbUtil.Entities.Responses;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using JalteRix.Business;
using JalteRix.Data;

namespace DbUtil.Api.Controllers;

/// <summary>
/// Routed at v1/api/connections, since [controller] drops the Controller suffix. The class-level
/// Authorize requires an authenticated caller for every action unless the action opts out; the
/// admin checks inside each action are a second, role-based gate on top of that.
/// </summary>
[ApiController]
[Route("v1/api/[controller]")]
[Authorize]
public class ConnectionsController : ControllerBase
{
    private readonly IConnectionService _connectionService;
    private readonly IFoldersService _foldersService;
    /// <summary>
    /// Application state store, used here only to read the MaxConnections limit.
    /// </summary>
    private readonly IAppStateData _appState;

    public ConnectionsController(IConnectionService connectionService, IFoldersService foldersService, IAppStateData appState)
    {
        _connectionService = connectionService;
        _foldersService = foldersService;
        _appState = appState;
    }

    /// <summary>
    /// Checks if adding connections would exceed the installation's MaxConnections limit.
    /// Returns a 409 Conflict with an ErrorResponse if the limit would be exceeded, otherwise null.
    /// </summary>
    private async Task<IActionResult?> CheckConnectionLimitAsync(int adding)
    {
        // The limit is read again on every call, so a changed setting applies to the next create,
        // duplicate or import.
        var maxConnections = await RetryLimitReader.ReadLimitAsync(_appState, DataKeys.ApiMaxConnections);
        // Counts every stored connection across all users, because no user id is passed, so the
        // limit is installation-wide rather than per user.
        var connections = await _connectionService.GetAllConnectionsAsync();
        var current = connections.Count;

        // With a limit of 10 and 9 existing connections, adding 1 gives 10, which is not over the
        // limit and is allowed. Importing 3 gives 12, which is over, so the response is 409.
        if (current + adding > maxConnections)
        {
            return StatusCode(409, new ErrorResponse(
                $"Connection limit would be exceeded. This installation allows a maximum of {maxConnections} saved connections, and {current} already exist."));
        }

        return null;
    }

    /// <summary>
    /// Lists all stored connections (admin) or current user's connections (non-admin).
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetConnections()
    {
        // Admins see every connection; everyone else sees only the connections returned for their
        // own user id.
        if (IsAdmin())
        {
            var all = await _connectionService.GetAllConnectionsAsync();
            return Ok(all);
        }

        var userId = GetCurrentUserId();
        // An authenticated token that lacks a userid claim cannot be scoped to a user, so the
        // request is answered with 401 rather than with an empty list.
        if (userId == null) return Unauthorized();
        var userConnections = await _connectionService.GetAllConnectionsAsync(userId);
        return Ok(userConnections);
    }

    /// <summary>
    /// Returns available database types and supported options for new connection setup.
    /// No authentication required so the setup page works before login.
    /// </summary>
    [HttpGet("metadata")]
    [AllowAnonymous]
    public async Task<IActionResult> GetSetupMetadata()
    {
        var metadata = await _connectionService.GetSetupMetaDataAsync();
        return Ok(metadata);
    }

    /// <summary>
    /// Gets details about a specific connection (non-sensitive fields only).
    /// </summary>
    [HttpGet("{connectionId}/details")]
    public async Task<IActionResult> GetConnectionDetails(string connectionId)
    {
        // Only admins may read details, and even they never receive the connection string, which
        // is removed from the returned dictionary.
        if (!IsAdmin()) return Forbid();
        var details = await _connectionService.GetConnectionDetailsAsync(connectionId);
        if (details == null) return NotFound(new ErrorResponse("Connection not found."));
        // Remove ConnString for security
        details.Remove("ConnString");
        return Ok(details);
    }

    /// <summary>
    /// Tests a database connection without saving it.
    /// </summary>
    [HttpPost("test")]
    public async Task<IActionResult> TestConnection([FromBody] ConnectionRequest request)
    {
        if (!IsAdmin()) return Forbid();

        // Testing needs only a connection string; the name and other settings are not checked
        // because nothing is saved.
        if (string.IsNullOrWhiteSpace(request.ConnString))
            return BadRequest(new ErrorResponse("Connection string is required."));

        try
        {
            await _connectionService.TestConnectionAsync(request);
            return Ok(new StatusMessageResponse
            {
                Status = "ok",
                Message = "Destination connection successful!",
            });
        }
        catch (Exception ex)
        {
            string message = ex.Message;
            // String.Contains is case-sensitive, which is why both "timeout" and "Timeout" are
            // tested. Any other exception text is passed through unchanged.
            if (ex is OperationCanceledException || message.Contains("timeout") || message.Contains("Timeout"))
            {
                message = "Connection timed out — server unreachable, wrong address, or firewall blocking access.";
            }
            else if (message.Contains("connection refused") || message.Contains("No connection could be made"))
            {
                message = "Connection refused — service not running at that address/port, or network/firewall issue.";
            }
            // A failed test still returns 200, so the client must read the Status field ("ok" or
            // "error") rather than the HTTP code.
            return Ok(new StatusMessageResponse
            {
                Status = "error",
                Message = $"Destination connection failed: {message}",
            });
        }
    }

    /// <summary>
    /// Creates a new encrypted database connection.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CreateConnection([FromBody] ConnectionRequest request)
    {
        if (!IsAdmin()) return Forbid();

        if (string.IsNullOrWhiteSpace(request.Name))
            return BadRequest(new ErrorResponse("Connection name is required."));

        if (string.IsNullOrWhiteSpace(request.ConnString))
            return BadRequest(new ErrorResponse("Connection string is required."));

        // A timeout of 121 is rejected, 120 is kept, and 0 or any negative value becomes 30 on the
        // next check, so an omitted timeout gets the default.
        if (request.TimeoutSeconds > 120)
            return BadRequest(new ErrorResponse("Timeout cannot exceed 120 seconds."));

        if (request.TimeoutSeconds < 1)
            request.TimeoutSeconds = 30;

        // The limit is checked only after the request has passed validation, so an invalid request
        // never reaches the connection count.
        var limitCheck = await CheckConnectionLimitAsync(1);
        if (limitCheck != null) return limitCheck;

        // May be null if the claim is missing; it is passed to the service as is.
        var userId = GetCurrentUserId();
        var connectionId = await _connectionService.CreateConnectionAsync(request, userId);
        return Created($"/v1/api/connections/{connectionId}", new ConnectionIdResponse(connectionId));
    }

    /// <summary>
    /// Updates an existing connection.
    /// </summary>
    [HttpPut("{connectionId}")]
    public async Task<IActionResult> UpdateConnection(string connectionId, [FromBody] ConnectionRequest request)
    {
        if (!IsAdmin()) return Forbid();
        if (string.IsNullOrWhiteSpace(request.Name))
            return BadRequest(new ErrorResponse("Connection name is required."));

        // Only the name is checked before the request is handed to the service; the service call's
        // result is not inspected before 204 is returned.
        await _connectionService.UpdateConnectionAsync(connectionId, request);
        return NoContent();
    }

    /// <summary>
    /// Duplicates a connection with a new name (admin only).
    /// </summary>
    [HttpPost("{connectionId}/duplicate")]
    public async Task<IActionResult> DuplicateConnection(string connectionId, [FromBody] DuplicateRequest request)
    {
        if (!IsAdmin()) return Forbid();
        if (string.IsNullOrWhiteSpace(request.NewName))
            return BadRequest(new ErrorResponse("New connection name is required."));

        // The source is looked up before the limit check, so a missing source gives 404 even when
        // the limit is full.
        var existing = await _connectionService.GetConnectionByIdAsync(connectionId);
        if (existing == null) return NotFound(new ErrorResponse("Connection not found."));

        var limitCheck = await CheckConnectionLimitAsync(1);
        if (limitCheck != null) return limitCheck;

        // The copy takes its type, connection string, environment, timeout and row limit from the
        // source, but its name and folder from the request. The description gets " (copy)"
        // appended; a null source description yields just " (copy)". ConnectionFields comes from a
        // second, details-based lookup of the same source.
        var duplicate = new ConnectionRequest
        {
            Name = request.NewName,
            Type = existing.Type,
            ConnString = existing.ConnString,
            ConnectionFields = (await _connectionService.GetConnectionDetailsAsync(connectionId))?["ConnectionFields"]?.ToString(),
            Description = existing.Description + " (copy)",
            Environment = existing.Environment,
            FolderId = request.FolderId,
            TimeoutSeconds = existing.TimeoutSeconds,
            MaxRows = existing.MaxRows
        };

        var newId = await _connectionService.DuplicateConnectionAsync(duplicate, GetCurrentUserId());
        return Created($"/v1/api/connections/{newId}", new ConnectionIdResponse(newId));
    }

    /// <summary>
    /// Deletes a connection.
    /// </summary>
    [HttpDelete("{connectionId}")]
    public async Task<IActionResult> DeleteConnection(string connectionId)
    {
        if (!IsAdmin()) return Forbid();
        // Answers 204 once the service call returns; any outcome of the delete is left to the
        // service.
        await _connectionService.DeleteConnectionAsync(connectionId);
        return NoContent();
    }

    private string? GetCurrentUserId()
    {
        // Reads the custom "userid" claim; the result is null when the token lacks it.
        return User.FindFirst("userid")?.Value;
    }

    private bool IsAdmin()
    {
        // A missing role claim compares as null, so the caller is treated as non-admin.
        return User.FindFirst("role")?.Value == UserRoles.Admin;
    }

    /// <summary>
    /// Sets username and password for a connection (admin only).
    /// </summary>
    [HttpPut("{connectionId}/credentials")]
    public async Task<IActionResult> SetCredentials(string connectionId, [FromBody] SetCredentialsRequest request)
    {
        if (!IsAdmin()) return Forbid();

        // The connection string is required, while ConnectionFields is passed on as given,
        // including null.
        if (string.IsNullOrWhiteSpace(request.ConnString))
            return BadRequest(new ErrorResponse("Connection string is required."));

        await _connectionService.SetCredentialsAsync(connectionId, request.ConnString, request.ConnectionFields);
        return Ok(new MessageResponse("Credentials updated successfully."));
    }

    /// <summary>
    /// Exports all connections + folders (admin only). Returns JSON in the response body.
    /// </summary>
    [HttpPost("export")]
    public async Task<IActionResult> ExportConnections([FromBody] ExportImportRequest request)
    {
        if (!IsAdmin()) return Forbid();

        // The same six-character minimum is enforced on import unless the import skips passwords.
        if (string.IsNullOrWhiteSpace(request.Passphrase) || request.Passphrase.Length < 6)
            return BadRequest(new ErrorResponse("Export passphrase must be at least 6 characters."));

        // The export-specific query is expected to include the connection strings, which are the
        // only values encrypted below. ConnectionFields is encrypted only when it is non-empty and
        // becomes null otherwise. Missing values fall back to the same defaults that import uses:
        // Development, 30 seconds and 1000 rows.
        var connections = await _connectionService.GetAllConnectionsForExportAsync();
        var folders = await _foldersService.GetAllFoldersAsync();

        // The timestamp uses the "o" round-trip format of the UTC time. Folder ids are exported as
        // they are stored, so import can rebuild parent links from them.
        var exportFile = new ConnectionExportFile
        {
            ExportVersion = 2,
            ExportedAt = DateTime.UtcNow.ToString("o"),
            Folders = folders.Select(f => new FolderExportEntry
            {
                FolderId = f["FolderId"]?.ToString() ?? "",
                Name = f["Name"]?.ToString() ?? "",
                ParentFolderId = f["ParentFolderId"]?.ToString(),
                SortOrder = Convert.ToInt32(f["SortOrder"] ?? 0)
            }).ToList(),
            Connections = connections.Select(c => new ConnectionExportEntry
            {
                Name = c["Name"]?.ToString() ?? "",
                Type = Convert.ToInt32(c["Type"]),
                Description = c["Description"]?.ToString(),
                Environment = c["Environment"]?.ToString() ?? "Development",
                FolderId = c["FolderId"]?.ToString(),
                TimeoutSeconds = Convert.ToInt32(c["TimeoutSeconds"] ?? 30),
                MaxRows = Convert.ToInt32(c["MaxRows"] ?? 1000),
                ConnString = ExportEncryptionHelper.Encrypt(c["ConnString"]?.ToString() ?? "", request.Passphrase),
                ConnectionFields = string.IsNullOrEmpty(c["ConnectionFields"]?.ToString()) ? null
                    : ExportEncryptionHelper.Encrypt(c["ConnectionFields"].ToString()!, request.Passphrase)
            }).ToList()
        };

        // Folder names, structure and connection metadata leave in plain JSON; only the connection
        // string and fields are protected by the passphrase.
        return Ok(exportFile);
    }

    /// <summary>
    /// Imports connections from an export file (admin only).
    /// Creates folders first, then imports connections into them.
    /// </summary>
    [HttpPost("import")]
    public async Task<IActionResult> ImportConnections([FromBody] ImportRequest request)
    {
        if (!IsAdmin()) return Forbid();

        bool skipPassword = request.SkipPassword;

        // With SkipPassword set, no passphrase is needed, because the connection strings are not
        // decrypted at all.
        if (!skipPassword && (string.IsNullOrWhiteSpace(request.Passphrase) || request.Passphrase.Length < 6))
            return BadRequest(new ErrorResponse("Export passphrase must be at least 6 characters."));

        // An empty or missing connection list is rejected before the limit check and before any
        // folder is created.
        if (request.Data == null || request.Data.Connections == null || request.Data.Connections.Count == 0)
            return BadRequest(new ErrorResponse("No connections found in import data."));

        // The whole list counts against the limit, even entries that may fail later.
        var limitCheck = await CheckConnectionLimitAsync(request.Data.Connections.Count);
        if (limitCheck != null) return limitCheck;

        var userId = GetCurrentUserId();

        if (!skipPassword)
        {
            // Decrypting one connection string checks the passphrase before any folder or
            // connection is written. A wrong passphrase therefore fails here with no partial
            // import. Both catch branches give the same message.
            var firstWithConn = request.Data.Connections.FirstOrDefault(c => c.ConnString != null);
            if (firstWithConn != null)
            {
                try
                {
                    ExportEncryptionHelper.Decrypt(firstWithConn.ConnString, request.Passphrase);
                }
                catch (System.Security.Cryptography.AuthenticationTagMismatchException)
                {
                    return BadRequest(new ErrorResponse("Incorrect passphrase. Please check your passphrase and try again."));
                }
                catch
                {
                    return BadRequest(new ErrorResponse("Incorrect passphrase. Please check your passphrase and try again."));
                }
            }
        }

        // Fetch existing folders to avoid duplicates
        var existingFolders = await _foldersService.GetAllFoldersAsync();

        // Build a mapping from old folder IDs to new folder IDs by matching on name + parent path
        var folderIdMap = new Dictionary<string, string>();

        // Import folders, merging with existing ones
        var remaining = new List<FolderExportEntry>(request.Data.Folders ?? (List<FolderExportEntry>)[]);
        // Incremented in the while condition, so at most 1000 passes run even if the orphan
        // handling never empties the list.
        int safetyCount = 0;

        // The loop maps a folder only after its parent is mapped, so nested folders resolve over
        // several passes; a pass that maps nothing makes the folders whose parent is absent (or,
        // in a cycle, one folder) top-level, and the counter caps it at 1000 passes.
        while (remaining.Count > 0 && safetyCount++ < 1000)
        {
            bool addedThisRound = false;
            // Iterates over a snapshot because entries are removed from remaining inside the loop.
            // With entries listed as C (parent B), B (parent A), A (top-level), pass one maps only
            // A, pass two maps B, and pass three maps C. Listed as A, B, C, all three map in one
            // pass, because each parent is already in folderIdMap when its child is reached.
            foreach (var f in remaining.ToList())
            {
                // Resolve parent from already-mapped folders
                if (!string.IsNullOrEmpty(f.ParentFolderId) && !folderIdMap.ContainsKey(f.ParentFolderId))
                    continue;
                // The preceding continue guarantees that the parent key exists here, so the
                // indexer cannot throw.
                string? resolvedParent = string.IsNullOrEmpty(f.ParentFolderId) ? null : folderIdMap[f.ParentFolderId];

                // Check for existing folder with same name + resolved parent
                var existing = existingFolders.FirstOrDefault(ef =>
                    string.Equals(ef["Name"]?.ToString(), f.Name, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(ef["ParentFolderId"]?.ToString() ?? "", resolvedParent ?? "", StringComparison.OrdinalIgnoreCase));

                // Matching is by case-insensitive name under the resolved parent, with null and
                // empty parents treated alike. Importing into an installation that already has a
                // folder "Prod" at the top level reuses that folder's id instead of creating a
                // second one.
                string newId;
                if (existing != null)
                {
                    // A matched folder without a FolderId maps to the empty string.
                    newId = existing["FolderId"]?.ToString() ?? "";
                }
                else
                {
                    // The newly created folder is added to existingFolders so that a later entry
                    // with the same name and parent in this import reuses it instead of creating a
                    // duplicate.
                    newId = await _foldersService.CreateFolder(f.Name, resolvedParent, f.SortOrder);
                    existingFolders.Add(new Dictionary<string, object?> { ["FolderId"] = newId, ["Name"] = f.Name, ["ParentFolderId"] = resolvedParent });
                }

                // Always add to folderIdMap and remove from remaining, even if folder already existed
                folderIdMap[f.FolderId] = newId;
                remaining.Remove(f);
                addedThisRound = true;
            }

            if (addedThisRound)
                continue;

            // Reached only when a pass maps nothing, which means the remaining entries point at
            // parents that are absent or form a cycle. Those folders are treated as top-level and
            // go through the next pass, with its duplicate check; their children follow them.
            var orphans = remaining.Where(f => !remaining.Any(p => p.FolderId == f.ParentFolderId)).ToList();
            // If A's parent X is not in the import, A is an orphan and becomes top-level. If A and
            // B name each other as parents, neither is an orphan, so only the first remaining
            // entry is detached, and the other then follows it as its child on the next pass.
            foreach (var f in orphans.Count > 0 ? orphans : remaining.Take(1))
                f.ParentFolderId = null;
        }

        // Import connections
        int imported = 0;
        var errors = new List<string>();

        foreach (var conn in request.Data.Connections)
        {
            try
            {
                // When passwords are skipped, the connection is stored with an empty connection
                // string and NeedsPassword set, so credentials must be supplied later.
                string decryptedConnString = skipPassword ? string.Empty : ExportEncryptionHelper.Decrypt(conn.ConnString, request.Passphrase);
                string? decryptedConnectionFields = skipPassword || conn.ConnectionFields == null
                    ? null
                    : ExportEncryptionHelper.Decrypt(conn.ConnectionFields, request.Passphrase);

                string? mappedFolderId = null;
                // A connection whose folder id was not mapped, or was never given, is created
                // outside any folder.
                if (!string.IsNullOrEmpty(conn.FolderId) && folderIdMap.TryGetValue(conn.FolderId, out var mapped))
                    mappedFolderId = mapped;

                // The stored type number is cast straight back to the enum. Zero or negative
                // timeout and row values fall back to 30 and 1000.
                var req = new ConnectionRequest
                {
                    Name = conn.Name,
                    Type = (ConnectionType)conn.Type,
                    ConnString = decryptedConnString,
                    ConnectionFields = decryptedConnectionFields,
                    Description = conn.Description,
                    Environment = conn.Environment ?? "Development",
                    FolderId = mappedFolderId,
                    TimeoutSeconds = conn.TimeoutSeconds > 0 ? conn.TimeoutSeconds : 30,
                    MaxRows = conn.MaxRows > 0 ? conn.MaxRows : 1000,
                    NeedsPassword = skipPassword,
                };

                await _connectionService.CreateConnectionAsync(req, userId);
                imported++;
            }
            catch (System.Security.Cryptography.AuthenticationTagMismatchException)
            {
                // A tag mismatch on any entry stops the loop and returns 400 instead of being
                // recorded as a per-entry error.
                return BadRequest(new ErrorResponse("Incorrect passphrase. Please check your passphrase and try again."));
            }
            catch (Exception ex)
            {
                // Any other failure is recorded under the connection's name, and the loop moves on
                // to the next entry.
                errors.Add($"{conn.Name}: {ex.Message}");
            }
        }

        // Total is the number of entries submitted, so when Imported is lower than Total, the
        // Errors list says which entries failed.
        return Ok(new ImportResultResponse
        {
            Imported = imported,
            Total = request.Data.Connections.Count,
            Errors = errors
        });
    }
}
