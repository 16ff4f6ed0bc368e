/*
 * Exposes admin-only user management over HTTP: listing, creating, updating and deleting users,
 * and resetting passwords. Each action first checks the caller's role claim and returns 403 for
 * non-admins. Creating a user, or reactivating an inactive one, first goes through
 * CheckUserLimitAsync, which compares the active-user count with a limit read from app state and
 * answers 409 when the limit would be exceeded. Exceptions from the auth service become 400 or 404
 * responses carrying the exception message.
 */
using System.Security.Claims;
using Bootstrap;
using DbUtil.Entities;
using DbUtil.Entities.Responses;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using JalteRix.Business;
using JalteRix.Data;

namespace DbUtil.Api.Controllers;

[ApiController]
[Route("v1/api/[controller]")]
[Authorize]
public class UsersController : ControllerBase
{
    private readonly IAuthService _authService;
    private readonly IUsersData _usersData;
    private readonly IAppStateData _appState;

    public UsersController(IAuthService authService, IUsersData usersData, IAppStateData appState)
    {
        _authService = authService;
        _usersData = usersData;
        _appState = appState;
    }

    /// <summary>
    /// Returns a 409 result when adding one more active user would exceed the limit, or null when
    /// there is room. With a limit of 5, five active users give 6 &gt; 5 and a 409, while four
    /// active users give 5, which passes.
    /// </summary>
    private async Task<IActionResult?> CheckUserLimitAsync()
    {
        var maxUsers = await RetryLimitReader.ReadLimitAsync(_appState, ProcessEnvVarKeys.MaxUsers);
        var allUsers = await _usersData.GetAllAsync();
        // A user counts as active only when "IsActive" is present, non-null and converts to a
        // nonzero integer; a missing or null value counts as inactive, and a non-numeric value
        // makes Convert throw.
        var activeCount = allUsers.Count(u => u.TryGetValue("IsActive", out var v) && v != null && Convert.ToInt64(v) != 0);
        if (activeCount + 1 > maxUsers)
            return StatusCode(409, new ErrorResponse($"Maximum user limit ({maxUsers}) reached — currently {activeCount} active users"));
        return null;
    }

    [HttpGet]
    public async Task<IActionResult> GetUsers()
    {
        if (!IsAdmin()) return Forbid();
        var users = await _usersData.GetAllAsync();
        return Ok(users);
    }

    [HttpPost]
    public async Task<IActionResult> CreateUser([FromBody] CreateUserRequest request)
    {
        if (!IsAdmin()) return Forbid();

        // The check runs before creation, so no user is added past the limit; exception types
        // other than InvalidOperationException from CreateUserAsync propagate uncaught.
        var limitCheck = await CheckUserLimitAsync();
        if (limitCheck != null) return limitCheck;

        try
        {
            var userId = await _authService.CreateUserAsync(request);
            return Created($"/v1/api/users/{userId}", new UserIdResponse(userId));
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new ErrorResponse(ex.Message));
        }
    }

    [HttpPost("{userId}/reset-password")]
    public async Task<IActionResult> ResetPassword(string userId, [FromBody] ResetPasswordRequest request)
    {
        if (!IsAdmin()) return Forbid();

        try
        {
            await _authService.ResetPasswordAsync(userId, request);
            return Ok(new MessageResponse("Password reset successfully"));
        }
        catch (KeyNotFoundException ex)
        {
            return NotFound(new ErrorResponse(ex.Message));
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new ErrorResponse(ex.Message));
        }
    }

    [HttpPut("{userId}")]
    public async Task<IActionResult> UpdateUser(string userId, [FromBody] UpdateUserRequest request)
    {
        if (!IsAdmin()) return Forbid();

        if (request.IsActive)
        {
            var target = await _usersData.GetByIdAsync(userId);
            // Only an existing user going from inactive to active counts against the limit. An
            // unknown id (null target) or an already active user skips the check and goes straight
            // to UpdateAsync.
            if (target is { IsActive: false })
            {
                var limitCheck = await CheckUserLimitAsync();
                if (limitCheck != null) return limitCheck;
            }
        }

        await _usersData.UpdateAsync(userId, request.DisplayName, request.IsAdmin, request.IsActive);
        return NoContent();
    }

    [HttpDelete("{userId}")]
    public async Task<IActionResult> DeleteUser(string userId)
    {
        if (!IsAdmin()) return Forbid();
        await _usersData.DeleteAsync(userId);
        return Ok(new MessageResponse("User deleted successfully"));
    }

    /// <summary>
    /// A missing role claim yields null, which never equals the admin role, so the caller is
    /// treated as non-admin.
    /// </summary>
    private bool IsAdmin() =>
        User.FindFirst("role")?.Value == UserRoles.Admin;
}
