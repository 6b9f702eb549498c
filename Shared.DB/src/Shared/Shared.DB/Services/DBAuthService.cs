using System.Security.Claims;
using System.Security.Cryptography;
using BCrypt.Net;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Shared.Data.Entities;
using Shared.Interfaces;
using Shared.Events.Interfaces;

namespace Shared.DB.Services;

/// <summary>
/// Issues HMAC-SHA256 signed tokens after password or pin login; both return null on any failure
/// without saying why.
/// </summary>
public class DBAuthService : IAuthService
{
    /// <summary>
    /// A fresh random key is made per process start, so tokens issued before a restart stop
    /// validating, and separate processes cannot check each other's tokens.
    /// </summary>
    private static readonly SymmetricSecurityKey SigningKey = new(RandomNumberGenerator.GetBytes(32));
    private readonly IUserService _userService;

    public DBAuthService(IUserService userService, IEntityEventStore entityEventStore)
    {
        _userService = userService;
    }

    /// <summary>
    /// Attempts to authenticate a user by username and password.
    /// If successful, generates a token.
    /// </summary>
    /// <param name="username">The username of the user.</param>
    /// <param name="password">The plain text password of the user.</param>
    /// <returns>A tuple containing the authenticated User and the generated token, or null if authentication fails.</returns>
    public async Task<(User User, string Token)?> Login(string username, string password)
    {
        var authenticatedUser = await AuthenticateUser(username, password);
        if (authenticatedUser != null)
        {
            var token = GenerateJwtToken(authenticatedUser.Username);
            return (authenticatedUser, token);
        }

        return null;
    }

    /// <summary>
    /// Attempts to authenticate a user by their pin code.
    /// If successful, generates a token.
    /// </summary>
    /// <param name="pinCode">The pin code.</param>
    /// <returns>A tuple containing the authenticated User and the generated token, or null if authentication fails.</returns>
    public async Task<(User User, string Token)?> LoginWithPinCode(string pinCode)
    {
        var authenticatedUser = await AuthenticateUserWithPinCode(pinCode);
        if (authenticatedUser != null)
        {
            var token = GenerateJwtToken(authenticatedUser.Username);
            return (authenticatedUser, token);
        }

        return null;
    }

    /// <summary>
    /// Looks up the user by the provided pin code.
    /// </summary>
    /// <returns>The authenticated user, or null if the pin code is invalid.</returns>
    private async Task<User?> AuthenticateUserWithPinCode(string pinCode)
    {
        // Blank or whitespace pins are rejected before any lookup.
        if (string.IsNullOrWhiteSpace(pinCode))
        {
            return null;
        }

        var user = await _userService.FindByPinCodeAsync(pinCode);
        return user;
    }

    /// <summary>
    /// Verifies the provided password against the stored hash.
    /// </summary>
    /// <returns>The authenticated user, or null if the password is incorrect or user not found.</returns>
    private async Task<User?> AuthenticateUser(string username, string password)
    {
        // Blank input fails early without a database query.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            return null;
        }

        var user = await _userService.FindByUsernameAsync(username);
        if (user == null)
        {
            return null;
        }

        // Users with no stored hash cannot use password login, and Verify is never handed an empty
        // hash.
        if (string.IsNullOrEmpty(user.Password))
        {
            return null;
        }

        // BCrypt.Verify automatically handles the hashing of the plain password and comparison.
        var isPasswordValid = BCrypt.Net.BCrypt.Verify(password, user.Password, false, HashType.SHA384);

        if (!isPasswordValid)
        {
            return null;
        }

        return user;
    }

    private string GenerateJwtToken(string username)
    {
        // The token carries only the username as sub and expires eight hours after issue.
        return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity([new Claim(JwtRegisteredClaimNames.Sub, username)]),
            Expires = DateTime.UtcNow.AddHours(8),
            SigningCredentials = new SigningCredentials(SigningKey, SecurityAlgorithms.HmacSha256)
        });
    }
}
