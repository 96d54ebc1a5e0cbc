using MeldaRo.Domain.Common;
using MeldaRo.Domain.Enums;

namespace MeldaRo.Domain.Entities;

/// <summary>
/// Offline redeem key tied to the customer's phone (signed Ed25519 payload;
/// never stored). Replaces Package+UserPackage for the paid grant - fully
/// decoupled from backend state so it keeps working if we ever stop serving.
/// </summary>
public class LicenseKey : AuditableEntity
{
    /// <summary>
    /// Phone binds the key to a customer without a user account reference, so issuing needs no
    /// session.
    /// </summary>
    public string Phone { get; set; } = string.Empty;
    public string PackageCode { get; set; } = string.Empty;
    /// <summary>
    /// Kind, credits and days are copied onto the key at issue, so later edits to the package do
    /// not change what an issued key grants.
    /// </summary>
    public PackageKind PackageKind { get; set; }

    /// <summary>Grant carried by the key (resolved server-side from the package).</summary>
    public int? CreditsGranted { get; set; }
    /// <summary>
    /// Set only for duration packages, while CreditsGranted is set only for credit packs; the other
    /// stays null.
    /// </summary>
    public int? DurationDaysGranted { get; set; }

    /// <summary>Replay guard (base64url); unique per issued key.</summary>
    public string Nonce { get; set; } = string.Empty;

    /// <summary>
    /// Issue time; IssuedByAdminId records which admin created the key.
    /// </summary>
    public DateTime IssuedAt { get; set; }
    public Guid IssuedByAdminId { get; set; }
    public string? AdminNote { get; set; }

    /// <summary>SHA-256(raw .lic bytes) - lets admins find a bad key for revocation.</summary>
    public string KeyHash { get; set; } = string.Empty;
}
