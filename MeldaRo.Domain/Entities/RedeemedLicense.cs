using MeldaRo.Domain.Common;

namespace MeldaRo.Domain.Entities;

/// <summary>
/// Anti-replay ledger: one row per consumed offline license key (unique
/// Nonce). Exactly one grant type is set; HwFingerprint is optional
/// (soft-warning on mismatch, never a hard block).
/// </summary>
public class RedeemedLicense : AuditableEntity
{
    /// <summary>
    /// The user who consumed the key. The grant columns below match Kind; the others stay null.
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>"duration" | "export_credits" | "monthly_quota"</summary>
    public string Kind { get; set; } = string.Empty;
    /// <summary>
    /// Used when Kind is "export_credits".
    /// </summary>
    public int? CreditsGranted { get; set; }
    /// <summary>
    /// Used when Kind is "duration".
    /// </summary>
    public int? DaysGranted { get; set; }
    /// <summary>
    /// Used when Kind is "monthly_quota".
    /// </summary>
    public int? MonthlyGranted { get; set; }

    /// <summary>
    /// Redeem time, separate from the audit creation time.
    /// </summary>
    public DateTime RedeemedAt { get; set; }

    /// <summary>Optional, informational only.</summary>
    public string? HwFingerprint { get; set; }

    /// <summary>
    /// Package code read from the key itself at redeem time.
    /// </summary>
    public string PackageCode { get; set; } = string.Empty;

    /// <summary>Key nonce (base64url) - globally unique replay key.</summary>
    public string Nonce { get; set; } = string.Empty;
}
