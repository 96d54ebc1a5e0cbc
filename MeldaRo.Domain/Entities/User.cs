/*
 * Holds a user account. It carries an email login, an optional password hash or external provider
 * identity, a role, plan and quota limits, package and credit counters, and links to integration
 * settings and owned packages.
 */
using MeldaRo.Domain.Common;
using MeldaRo.Domain.Enums;

namespace MeldaRo.Domain.Entities;

public class User : AuditableEntity
{
    public string Email { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    /// <summary>
    /// PasswordHash and both external provider fields are nullable, so an account can carry either
    /// kind of sign-in.
    /// </summary>
    public string? PasswordHash { get; set; }
    public string? ExternalProvider { get; set; }
    public string? ExternalProviderId { get; set; }
    public UserRole Role { get; set; } = UserRole.User;
    /// <summary>
    /// Plan is free text defaulting to "free"; new users start with quotas of 5 templates and 50
    /// documents.
    /// </summary>
    public string Plan { get; set; } = "free";
    public int QuotaTemplatesMax { get; set; } = 5;
    public int QuotaDocumentsMax { get; set; } = 50;

    // Subscription / Packaging
    public string? PackageCode { get; set; }
    public DateTime? PackageExpiresAt { get; set; }
    /// <summary>
    /// Both counters start at zero, the int default, on a new account.
    /// </summary>
    public int ExportCreditsBalance { get; set; }
    public int MonthlyExportsUsed { get; set; }
    public DateTime? MonthlyResetAt { get; set; }

    public string? BalanceMac { get; set; }

    public DateTime? LastSeenAt { get; set; }

    // Navigation
    public UserIntegration? Integration { get; set; }
    public ICollection<TemplatePackage> TemplatePackages { get; set; } = new List<TemplatePackage>();
    public ICollection<DocumentPackage> DocumentPackages { get; set; } = new List<DocumentPackage>();
}
