/*
 * Outcome of redeeming a license token: Kind names the redemption type, while credit counts,
 * package expiry and monthly export quota are optional.
 */
using System;

namespace MeldaRo.Application.DTOs.Licenses;

public class RedeemLicenseResult
{
    /// <summary>CreditTopupPack | PackagePurchase</summary>
    public string Kind { get; set; } = string.Empty;
    public int? CreditsAdded { get; set; }
    public int? NewCreditsBalance { get; set; }
    public string PackageCode { get; set; } = string.Empty;
    public DateTime? PackageExpiresAt { get; set; }
    public int? MonthlyExportQuota { get; set; }
}
