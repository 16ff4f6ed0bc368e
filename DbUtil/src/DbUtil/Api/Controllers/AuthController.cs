/*
 * HTTP endpoints for sign-in and password change, which map results from AuthService and the users
 * data layer to status codes with ErrorResponse or MessageResponse bodies.
 */
using DbUtil.Entities.Responses;
using JalteRix.Business;
using JalteRix.Data;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace DbUtil.Api.Controllers;

/// <summary>
/// Sign-in: a token for e-mail and password, and the password change that a user flagged
/// MustChangePassword makes after signing in.
/// </summary>
[ApiController]
[Route("v1/api/[controller]")]
public class AuthController(IAuthService authService, IUsersData usersData) : ControllerBase
{
    [HttpPost("login")]
    [AllowAnonymous]
    public async Task<IActionResult> Login([FromBody] LoginRequest request)
    {
        LoginResponse? result = await authService.LoginAsync(request.Email, request.Password);
        // LoginAsync returns null for any failed sign-in, and that becomes 401 with one message
        // that does not say which field was wrong.
        return result == null ? Unauthorized(new ErrorResponse("Invalid email or password.")) : Ok(result);
    }

    [HttpPost("change-password")]
    [Authorize]
    public async Task<IActionResult> ChangePassword([FromBody] ResetPasswordRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.NewPassword))
            return BadRequest(new ErrorResponse("New password is required."));
        // The user id comes from the caller's "userid" claim, and only the hash from
        // PasswordHasher is stored.
        await usersData.UpdatePasswordAsync(User.FindFirst("userid")!.Value, PasswordHasher.Hash(request.NewPassword));
        return Ok(new MessageResponse("Password changed."));
    }
}
