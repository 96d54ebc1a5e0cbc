using MeldaRo.Domain.Common;

namespace MeldaRo.Domain.Entities;

/// <summary>
/// SePay bank account (admin-configurable). One row per physical bank account
/// connected to SePay Gateway. Bank name, account, and webhook secret are all
/// stored in the DB (email/password settings pattern, NOT appsettings).
///
/// Source of truth for QR generation + SePay webhook validation lives here.
/// </summary>
public class SepayAccount : AuditableEntity
{
    /// <summary>
    /// Display and selection order among accounts.
    /// </summary>
    public int SortOrder { get; set; }

    /// <summary>Short name on VietQR (e.g. "VCB", "TCB"). Encrypted at rest in DB.</summary>
    public string BankShortName { get; set; } = string.Empty;

    /// <summary>Alphanumeric VietQR code (e.g. "VCB"). Encrypted at rest in DB.</summary>
    public string BankBin { get; set; } = string.Empty;

    /// <summary>Bank account number. Encrypted at rest in DB.</summary>
    public string AccountNumber { get; set; } = string.Empty;

    /// <summary>
    /// Plain text, unlike the encrypted bank fields above.
    /// </summary>
    public string AccountHolder { get; set; } = string.Empty;

    /// <summary>SePay webhook validation token. Encrypted at rest via ISecretEncryptionService.</summary>
    public string WebhookTokenEncrypted { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to true, so a newly added account is used at once.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>Loose FK to BankAccount.Id (kept nullable; no DB-level FK enforcement).</summary>
    public Guid?   LinkedBankAccountId { get; set; }
}
