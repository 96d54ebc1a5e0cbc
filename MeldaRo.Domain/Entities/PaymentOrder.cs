using MeldaRo.Domain.Common;
using MeldaRo.Domain.Enums;

namespace MeldaRo.Domain.Entities;

/// <summary>
/// A bank-transfer purchase. It is matched to an incoming payment by RefCode, and amount and
/// package are frozen at creation.
/// </summary>
public class PaymentOrder : AuditableEntity
{
    public Guid UserId { get; set; }
    public Guid PackageId { get; set; }
    /// <summary>
    /// Nullable: orders created without a selected bank account have no link.
    /// </summary>
    public Guid? BankAccountId { get; set; }

    /// <summary>Short code embedded in the transfer description, e.g. "SF7K3QX"</summary>
    public string RefCode { get; set; } = string.Empty;

    /// <summary>
    /// Frozen price in dong. A webhook whose amount differs is logged as AmountMismatch rather than
    /// approved.
    /// </summary>
    public long AmountVnd { get; set; }
    public PaymentOrderStatus Status { get; set; }

    /// <summary>Frozen at order creation so later price edits don't change a pending order's amount.</summary>
    public int PackageDurationDays { get; set; }

    /// <summary>
    /// After this time the order should not be treated as payable.
    /// </summary>
    public DateTime ExpiresAt { get; set; }
    /// <summary>
    /// ApprovedAt and ApprovedByAdminId stay null until approval. ApprovedByAdminId may also stay
    /// null when the webhook approves the order.
    /// </summary>
    public DateTime? ApprovedAt { get; set; }
    public Guid? ApprovedByAdminId { get; set; }
    public string? AdminNote { get; set; }

    // Live-bank snapshot, frozen at order creation. Admin QR-menu and the
    // customer /payment/status page read these so a later bank edit/delete
    // doesn't change a pending order's pay-to. Nullable for legacy rows from
    // Manual-mode orders.
    public string? BankNameSnapshot     { get; set; }
    /// <summary>
    /// Snapshot copies of the bank fields, so the pay-to shown for a pending order survives edits
    /// to the account.
    /// </summary>
    public string? BankBinSnapshot      { get; set; }
    public string? AccountNumberSnapshot { get; set; }
    public string? AccountHolderSnapshot { get; set; }

    /// <summary>Snapshotted package code at order time. Webhook identifies the order purely by RefCode</summary>
    public string PackageCode { get; set; } = string.Empty;

    // Navigation
    public User User { get; set; } = null!;
    /// <summary>
    /// Read the package through PackageCode and the snapshots for what was bought; this navigation
    /// reflects the package's current state.
    /// </summary>
    public Package Package { get; set; } = null!;
    public BankAccount? BankAccount { get; set; }
}
