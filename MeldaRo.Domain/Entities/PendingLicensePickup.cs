using MeldaRo.Domain.Common;

namespace MeldaRo.Domain.Entities;

/// <summary>
/// Phone-bound slot created immediately after a successful webhook with a
/// recognised RefCode, regardless of whether the customer presently holds a
/// session. After login (or later, on next app launch), AuthResource
/// auto-pickups any unclaimed pending row to redeem retroactively.
/// </summary>
public class PendingLicensePickup : AuditableEntity
{
    /// <summary>
    /// The slot is found by Phone, so a payer can claim it after logging in on any session.
    /// </summary>
    public string Phone { get; set; } = string.Empty;
    /// <summary>Opaque random token, unique. Logs/IDs only — the slot is found by phone.</summary>
    public string Token { get; set; } = string.Empty;
    /// <summary>
    /// Package and amount copied from the paid order at creation time.
    /// </summary>
    public string PackageCode { get; set; } = string.Empty;
    public long AmountVnd { get; set; }

    /// <summary>
    /// Links back to the webhook event that created the slot; null if it was created another way.
    /// </summary>
    public Guid? SourceWebhookEventId { get; set; }

    /// <summary>
    /// Slots past this time should not be picked up.
    /// </summary>
    public DateTime ExpiresAt { get; set; }

    /// <summary>Null = still pending. Set when pickup-time redeem succeeds.</summary>
    public DateTime? PickedUpAt { get; set; }
    /// <summary>
    /// Recorded together with PickedUpAt when a pickup succeeds.
    /// </summary>
    public string? PickedUpFromIp { get; set; }
}
