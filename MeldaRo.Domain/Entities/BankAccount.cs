using MeldaRo.Domain.Common;

namespace MeldaRo.Domain.Entities;

/// <summary>Bank account shown on the "Mua gói" QR-checkout page (admin-managed, global).</summary>
public class BankAccount : AuditableEntity
{
    /// <summary>
    /// Display name only; the pay-to identity is BankBin plus AccountNumber.
    /// </summary>
    public string BankName { get; set; } = string.Empty;

    /// <summary>Short alphanumeric VietQR code (e.g. "VCB"). Encrypted at rest in DB.</summary>
    public string BankBin { get; set; } = string.Empty;

    /// <summary>Bank account number. Encrypted at rest in DB.</summary>
    public string AccountNumber { get; set; } = string.Empty;

    public string AccountHolder { get; set; } = string.Empty;

    /// <summary>
    /// Orders accounts on the checkout page. IsActive defaults to true, so a newly added account is
    /// shown unless it is switched off.
    /// </summary>
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}
