namespace MeldaRo.Infrastructure.Identity.Models;

/// <summary>
/// The account an external sign-in provider vouches for.
/// </summary>
public class ExternalUserInfo
{
    public string Provider { get; set; } = string.Empty;
    public string ProviderId { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? Name { get; set; }
}
