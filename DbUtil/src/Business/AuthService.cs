/*
 * Handles sign-in, user creation and admin password resets over IUsersData, hashing every stored
 * password with PasswordHasher. LoginAsync verifies the hash and records the login, and only then
 * calls CreateToken, which signs an HMAC-SHA256 JWT from the Jwt configuration section. The other
 * two methods check their input and throw InvalidOperationException or KeyNotFoundException.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using DbUtil.Entities;
using DbUtil.Entities.Responses;
using JalteRix.Data;
using Microsoft.Data.Sqlite;
using Microsoft.IdentityModel.Tokens;

namespace JalteRix.Business;

public interface IAuthService
{
    /// <summary>Returns null for an unknown or inactive user or a wrong password.</summary>
    Task<LoginResponse?> LoginAsync(string email, string password);
    Task<string> CreateUserAsync(CreateUserRequest request);
    Task ResetPasswordAsync(string userId, ResetPasswordRequest request);
}

/// <summary>
/// Checks PBKDF2 password hashes kept in the Users table and issues JWTs carrying the "userid",
/// "email" and "role" claims that Program.cs validates.
/// </summary>
public class AuthService(IUsersData users, IConfiguration configuration) : IAuthService
{
    public async Task<LoginResponse?> LoginAsync(string email, string password)
    {
        UserRecord? user = await users.GetByEmailAsync(email.Trim());
        // An unknown email, an inactive account and a wrong password all return the same null, so
        // callers cannot tell them apart.
        if (user is not { IsActive: true } || !PasswordHasher.Verify(password, user.PasswordHash)) return null;

        await users.TouchLastLoginAsync(user.UserId);
        return new LoginResponse
        {
            Token = CreateToken(user),
            UserId = user.UserId,
            IsAdmin = user.IsAdmin,
            MustChangePassword = user.MustChangePassword
        };
    }

    public async Task<string> CreateUserAsync(CreateUserRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Email) || string.IsNullOrWhiteSpace(request.Password))
            throw new InvalidOperationException("Email and password are required.");
        try
        {
            return await users.CreateAsync(request.Email.Trim(), PasswordHasher.Hash(request.Password), request.DisplayName, request.IsAdmin, true);
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 19)
        {
            throw new InvalidOperationException("A user with this email already exists.");
        }
    }

    public async Task ResetPasswordAsync(string userId, ResetPasswordRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.NewPassword))
            throw new InvalidOperationException("New password is required.");
        // This check comes first, so an unknown id throws KeyNotFoundException before a new hash
        // is computed or stored.
        if (await users.GetByIdAsync(userId) == null)
            throw new KeyNotFoundException("User not found.");
        await users.AdminResetPasswordAsync(userId, PasswordHasher.Hash(request.NewPassword));
    }

    private string CreateToken(UserRecord user)
    {
        // Jwt:Secret must be set: when it is missing, Encoding.UTF8.GetBytes receives null and
        // throws ArgumentNullException.
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["Jwt:Secret"]!));
        // Issuer and audience fall back to "unknown". The token expires Jwt:ExpiryMinutes after
        // the current UTC time, or after 480 minutes (8 hours) when the setting is absent.
        var token = new JwtSecurityToken(
            issuer: configuration["Jwt:Issuer"] ?? "unknown",
            audience: configuration["Jwt:Audience"] ?? "unknown",
            claims:
            [
                new Claim("userid", user.UserId),
                new Claim("email", user.Email),
                new Claim("role", user.IsAdmin ? UserRoles.Admin : UserRoles.User)
            ],
            expires: DateTime.UtcNow.AddMinutes(configuration.GetValue("Jwt:ExpiryMinutes", 480)),
            signingCredentials: new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
        return new JwtSecurityTokenHandler().WriteToken(token);
    }
}
