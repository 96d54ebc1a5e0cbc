/*
 * Builds signed JWT access tokens for a user from the Jwt:* configuration values. SigningKey is
 * static and takes the configuration as a parameter, so code without a JwtService instance can
 * derive the same key. GenerateToken reads issuer, audience and lifetime on every call.
 */
using System.Security.Claims;
using System.Text;
using MeldaRo.Domain.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace MeldaRo.Infrastructure.Identity;

/// <summary>
/// Issues the HS256 access token, signed with Jwt:Key; the bearer handler checks it with the same
/// settings.
/// </summary>
public class JwtService
{
    private readonly IConfiguration _configuration;

    public JwtService(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    /// <summary>
    /// The key bytes are the UTF-8 encoding of the Jwt:Key text. A missing key throws
    /// InvalidOperationException on each call.
    /// </summary>
    public static SymmetricSecurityKey SigningKey(IConfiguration configuration) =>
        new(Encoding.UTF8.GetBytes(configuration["Jwt:Key"]
            ?? throw new InvalidOperationException("Jwt:Key is not configured.")));

    public string GenerateToken(User user)
    {
        // A missing or non-numeric Jwt:ExpiryMinutes gives 60 minutes. A setting of "30" makes the
        // token expire 30 minutes after it is issued.
        var minutes = int.TryParse(_configuration["Jwt:ExpiryMinutes"], out var m) ? m : 60;
        // The user id is written twice, as sub and as the NameIdentifier claim. A null Email makes
        // the Claim constructor throw.
        var descriptor = new SecurityTokenDescriptor
        {
            Issuer = _configuration["Jwt:Issuer"],
            Audience = _configuration["Jwt:Audience"],
            Expires = DateTime.UtcNow.AddMinutes(minutes),
            SigningCredentials = new SigningCredentials(SigningKey(_configuration), SecurityAlgorithms.HmacSha256),
            Subject = new ClaimsIdentity(
            [
                new Claim(JwtRegisteredClaimNames.Sub, user.Id.ToString()),
                new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()),
                new Claim(JwtRegisteredClaimNames.Email, user.Email),
                new Claim(ClaimTypes.Role, user.Role.ToString()),
            ]),
        };
        return new JsonWebTokenHandler().CreateToken(descriptor);
    }
}
