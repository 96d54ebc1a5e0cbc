using System.ComponentModel.DataAnnotations.Schema;
using MeldaRo.Domain.Common;
using MeldaRo.Domain.Enums;

namespace MeldaRo.Domain.Entities;

/// <summary>
/// A paid package. Kind decides which grant field applies: DurationDays, ExportCreditsIncluded or
/// MonthlyExportQuota.
/// </summary>
public class Package : AuditableEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public PackageKind Kind { get; set; } = PackageKind.CreditPack;
    /// <summary>
    /// Whole dong, stored as long.
    /// </summary>
    public long PriceVnd { get; set; }

    /// <summary>For DurationPack: days of Pro access granted at redeem.</summary>
    public int DurationDays { get; set; }

    /// <summary>For CreditPack: export-job credits granted at redeem.</summary>
    public int ExportCreditsIncluded { get; set; }

    /// <summary>MonthlyQuota: # DocumentOutputs allowed per calendar month. -1 = unlimited.</summary>
    public int MonthlyExportQuota { get; set; }

    /// <summary>
    /// Computed, not a column. Any negative quota counts as unlimited, so -1 and -5 both mean
    /// unlimited, and 0 allows no outputs.
    /// </summary>
    [NotMapped]
    public bool IsMonthlyUnlimited => MonthlyExportQuota < 0;

    /// <summary>
    /// Inactive packages remain in the table so existing orders and keys that reference them still
    /// resolve.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }

    // PAYMENT-06: per-package hard quotas. New tiers override these.
    public int QuotaTemplatesMax { get; set; } = int.MaxValue;
    /// <summary>
    /// int.MaxValue as the default means no limit, so a package without explicit quotas never
    /// blocks.
    /// </summary>
    public int QuotaDocumentsMax { get; set; } = int.MaxValue;
}
