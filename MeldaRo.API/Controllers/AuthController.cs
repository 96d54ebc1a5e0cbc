/*
 * Handles email/password registration and login plus Zalo sign-in, and each success returns a
 * signed token through the same AuthResponse shape. Emails are lowercased before every lookup or
 * insert, so accounts match case-insensitively across all three paths. Passwords are stored only
 * as BCrypt hashes and checked with BCrypt.Verify. Zalo sign-in exchanges a code for the
 * provider's user info, then finds, links or creates a local User in
 * FindOrCreateExternalUserAsync.
 */
using System.ComponentModel.DataAnnotations;
using MeldaRo.Domain.Common;
using BCrypt.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using MeldaRo.Domain.Entities;
using MeldaRo.Infrastructure.Identity;
using MeldaRo.Infrastructure.Persistence;

namespace MeldaRo.API.Controllers;

[ApiController]
[Route("api/auth")]
[AllowAnonymous]
public class AuthController : ControllerBase
{
    private readonly ApplicationDbContext _dbContext;
    private readonly JwtService _jwtService;
    private readonly ZaloAuthService _zaloAuthService;
    private readonly ILogger<AuthController> _logger;

    public AuthController(
        ApplicationDbContext dbContext,
        JwtService jwtService,
        ZaloAuthService zaloAuthService,
        ILogger<AuthController> logger)
    {
        _dbContext = dbContext;
        _jwtService = jwtService;
        _zaloAuthService = zaloAuthService;
        _logger = logger;
    }

    [HttpPost("register")]
    [ProducesResponseType(typeof(AuthResponse), StatusCodes.Status201Created)]
    [ProducesResponseType(StatusCodes.Status409Conflict)]
    [ProducesResponseType(StatusCodes.Status422UnprocessableEntity)]
    public async Task<IActionResult> Register(
        [FromBody] RegisterRequest request,
        CancellationToken cancellationToken = default)
    {
        if (!ModelState.IsValid)
        {
            return UnprocessableEntity(ModelState);
        }

        var normalized = request.Email.ToLowerInvariant();
        var existing = await _dbContext.Users
            .AnyAsync(u => u.Email == normalized, cancellationToken);

        if (existing)
        {
            return Conflict(new { error = "Email is already registered." });
        }

        var user = new User
        {
            Email = normalized,
            PasswordHash = BCrypt.Net.BCrypt.HashPassword(request.Password)
        };

        _dbContext.Users.Add(user);
        // Saving comes before logging and token generation, so both see the stored row.
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("New user registered: {UserId}", user.Id);

        var token = _jwtService.GenerateToken(user);

        // With a null action name, the 201 Created response points at this same action and carries
        // the token body.
        return CreatedAtAction(null, null, new AuthResponse
        {
            AccessToken = token,
            UserId = user.Id,
            Email = user.Email,
            DisplayName = user.DisplayName,
            Role = user.Role.ToString()
        });
    }

    [EnableRateLimiting("auth-login")]
    [HttpPost("login")]
    [ProducesResponseType(typeof(AuthResponse), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    [ProducesResponseType(StatusCodes.Status422UnprocessableEntity)]
    public async Task<IActionResult> Login(
        [FromBody] LoginRequest request,
        CancellationToken cancellationToken = default)
    {
        if (!ModelState.IsValid)
        {
            return UnprocessableEntity(ModelState);
        }

        var normalized = request.Email.ToLowerInvariant();
        var user = await _dbContext.Users
            .FirstOrDefaultAsync(u => u.Email == normalized, cancellationToken);

        // A user created only through Zalo has no password hash and is rejected here. Unknown
        // email and wrong password get the same message.
        if (user is null || user.PasswordHash is null || !BCrypt.Net.BCrypt.Verify(request.Password, user.PasswordHash))
        {
            return Unauthorized(new { error = "Invalid email or password." });
        }

        var token = _jwtService.GenerateToken(user);

        return Ok(new AuthResponse
        {
            AccessToken = token,
            UserId = user.Id,
            Email = user.Email,
            DisplayName = user.DisplayName,
            Role = user.Role.ToString()
        });
    }

    [HttpGet("zalo/state")]
    public IActionResult GetZaloState()
    {
        // Sixteen random bytes become a 32-character lowercase hex string.
        var state = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLower();
        return Ok(new { State = state });
    }

    [HttpPost("zalo")]
    public async Task<IActionResult> ZaloLogin(
        [FromBody] ZaloLoginRequest request,
        CancellationToken cancellationToken = default)
    {
        Infrastructure.Identity.Models.ExternalUserInfo externalUser;
        try
        {
            // Only UnauthorizedAccessException becomes a 401 carrying its message, and any other
            // failure propagates out of the action.
            externalUser = await _zaloAuthService.ExchangeCodeAsync(request.Code, cancellationToken);
        }
        catch (UnauthorizedAccessException ex)
        {
            return Unauthorized(new { error = ex.Message });
        }

        var response = await FindOrCreateExternalUserAsync(externalUser, cancellationToken);
        return Ok(response);
    }

    private async Task<AuthResponse> FindOrCreateExternalUserAsync(
        Infrastructure.Identity.Models.ExternalUserInfo info,
        CancellationToken cancellationToken)
    {
        // Emails are stored lowercased, as Register and Login do, so the provider's is too.
        var email = info.Email.ToLowerInvariant();
        // Find by provider + externalId
        var user = await _dbContext.Users
            .FirstOrDefaultAsync(u =>
                u.ExternalProvider == info.Provider &&
                u.ExternalProviderId == info.ProviderId,
                cancellationToken);

        if (user is null)
        {
            // Try linking by email
            user = await _dbContext.Users
                .FirstOrDefaultAsync(u => u.Email == email, cancellationToken);

            if (user is not null)
            {
                // Linking overwrites any provider fields already on the email-matched user.
                user.ExternalProvider = info.Provider;
                user.ExternalProviderId = info.ProviderId;
                await _dbContext.SaveChangesAsync(cancellationToken);
            }
        }

        if (user is null)
        {
            user = new User
            {
                Email = email,
                DisplayName = info.Name,
                ExternalProvider = info.Provider,
                ExternalProviderId = info.ProviderId
            };
            _dbContext.Users.Add(user);
            await _dbContext.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("New user via {Provider}: {UserId}", info.Provider, user.Id);
        }
        else if (user.DisplayName is null && info.Name is not null)
        {
            // A provider name is copied only when the user has none, so a name already set is
            // never replaced.
            user.DisplayName = info.Name;
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        var token = _jwtService.GenerateToken(user);

        return new AuthResponse
        {
            AccessToken = token,
            UserId = user.Id,
            Email = user.Email,
            DisplayName = user.DisplayName,
            Role = user.Role.ToString()
        };
    }
}

public record ZaloLoginRequest([Required] string Code);

public class RegisterRequest
{
    [Required]
    [EmailAddress]
    [MaxLength(256)]
    public string Email { get; set; } = string.Empty;

    /// <summary>
    /// Register requires 8–128 characters, while LoginRequest has no length limits.
    /// </summary>
    [Required]
    [MinLength(8)]
    [MaxLength(128)]
    public string Password { get; set; } = string.Empty;
}

public class LoginRequest
{
    [Required]
    [EmailAddress]
    public string Email { get; set; } = string.Empty;

    [Required]
    public string Password { get; set; } = string.Empty;
}

/// <summary>
/// Role is the enum name as text.
/// </summary>
public class AuthResponse
{
    public string AccessToken { get; set; } = string.Empty;
    public Guid UserId { get; set; }
    public string Email { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string Role { get; set; } = string.Empty;
}
