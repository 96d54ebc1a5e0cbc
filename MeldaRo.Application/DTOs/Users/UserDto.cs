/*
 * Flat read model of a user, which both admin handlers fill by mapping the user entity with
 * AutoMapper. It carries identity, role, plan, quota limits, package data and export-credit
 * counters. Strings start as empty rather than null, except the nullable package code.
 */
using MeldaRo.Domain.Enums;

namespace MeldaRo.Application.DTOs.Users;

public class UserDto
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public UserRole Role { get; set; }
    public string RoleName { get; set; } = string.Empty;
    public string Plan { get; set; } = string.Empty;
    public int QuotaTemplatesMax { get; set; }
    public int QuotaDocumentsMax { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? PackageCode { get; set; }
    public DateTime? PackageExpiresAt { get; set; }
    public int ExportCreditsBalance { get; set; }
    public int MonthlyExportsUsed { get; set; }
    public int MonthlyQuota { get; set; }
    public bool IsPerpetual { get; set; }
    public bool IsUnlimitedSubscription { get; set; }
}
