/*
 * Exposes admin-only HTTP endpoints for listing, creating and deleting roles, and for reading or
 * changing which roles belong to a user or a connection. Each action first calls IsAdmin, which
 * reads a claim from the caller's principal, and returns 403 before touching any data if that
 * check fails. Otherwise the action forwards its route values and body to IRolesService and maps
 * the result to a status code. Only CreateRole catches an exception; the other actions let service
 * exceptions propagate.
 */
using App;
using DbUtil.Entities;
using DbUtil.Entities.Responses;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using JalteRix.Business;

namespace DbUtil.Api.Controllers;

[ApiController]
[Route("v1/api/[controller]")]
[Authorize]
public class RolesController : ControllerBase
{
    /// <summary>
    /// The only data source; the actions keep no state of their own between requests.
    /// </summary>
    private readonly IRolesService _rolesService;

    public RolesController(IRolesService rolesService)
    {
        _rolesService = rolesService;
    }

    /// <summary>
    /// GET /v1/api/roles → 200 list of role dictionaries
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetRoles()
    {
        // The check comes before the service call, so a non-admin caller never triggers a database
        // read.
        if (!IsAdmin()) return Forbid();

        List<Dictionary<string, object>> result = await _rolesService.GetAllRolesAsync();
        return Ok(result);
    }

    /// <summary>
    /// POST /v1/api/roles → 201 { "roleId": "..." }
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CreateRole([FromBody] CreateRoleRequest request)
    {
        if (!IsAdmin()) return Forbid();

        try
        {
            string roleId = await _rolesService.CreateRoleAsync(request);
            // The Location header value is StringTable text with the new roleId appended, and the
            // body carries the same id.
            return Created(StringTable.GetText201() + roleId, new RoleIdResponse(roleId));
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new ErrorResponse(ex.Message));
        }
    }

    /// <summary>
    /// DELETE /v1/api/roles/{roleId} → 204
    /// </summary>
    [HttpDelete("{roleId}")]
    public async Task<IActionResult> DeleteRole(string roleId)
    {
        if (!IsAdmin()) return Forbid();

        // 204 is returned whenever the service call completes without throwing.
        await _rolesService.DeleteRoleAsync(roleId);
        return NoContent();
    }

    /// <summary>
    /// GET /v1/api/roles/user/{userId} → 200 roles for user
    /// </summary>
    [HttpGet("user/{userId}")]
    public async Task<IActionResult> GetRolesForUser(string userId)
    {
        if (!IsAdmin()) return Forbid();

        List<Dictionary<string, object>> result = await _rolesService.GetRolesForUserAsync(userId);
        return Ok(result);
    }

    /// <summary>
    /// POST /v1/api/roles/user/{userId} → 204
    /// </summary>
    [HttpPost("user/{userId}")]
    public async Task<IActionResult> AssignRoleToUser(string userId, [FromBody] AssignRoleRequest request)
    {
        if (!IsAdmin()) return Forbid();

        // Only RoleId is read from the body, and userId always comes from the route.
        await _rolesService.AssignRoleToUserAsync(userId, request.RoleId);
        return NoContent();
    }

    /// <summary>
    /// DELETE /v1/api/roles/user/{userId}/{roleId} → 204
    /// </summary>
    [HttpDelete("user/{userId}/{roleId}")]
    public async Task<IActionResult> RemoveRoleFromUser(string userId, string roleId)
    {
        if (!IsAdmin()) return Forbid();

        await _rolesService.RemoveRoleFromUserAsync(userId, roleId);
        return NoContent();
    }

    /// <summary>
    /// GET /v1/api/roles/connection/{connectionId} → 200 roles for connection
    /// </summary>
    [HttpGet("connection/{connectionId}")]
    public async Task<IActionResult> GetRolesForConnection(string connectionId)
    {
        if (!IsAdmin()) return Forbid();

        List<Dictionary<string, object>> result = await _rolesService.GetRolesForConnectionAsync(connectionId);
        return Ok(result);
    }

    /// <summary>
    /// PUT /v1/api/roles/connection/{connectionId} → 204
    /// </summary>
    [HttpPut("connection/{connectionId}")]
    public async Task<IActionResult> SetConnectionRoles(string connectionId, [FromBody] List<string> roleIds)
    {
        if (!IsAdmin()) return Forbid();

        // The whole list is passed to the service in one call, rather than one call per role.
        await _rolesService.SetConnectionRolesAsync(connectionId, roleIds);
        return NoContent();
    }

    /// <summary>
    /// Only the first claim of that type is compared, using case-sensitive ordinal equality. If the
    /// claim is absent, ?. yields null instead of throwing.
    /// </summary>
    private bool IsAdmin() =>
        User.FindFirst(StringTable.GetText92())?.Value == StringTable.GetText93();
}
