using System.Globalization;
using System.Security.Cryptography;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Domain.Entities;
using Microsoft.AspNetCore.DataProtection;

namespace MeldaRo.Infrastructure.Services;

/// <summary>
/// Seals the user's balance fields (credits, monthly usage, reset time, package and its expiry)
/// with Data Protection into User.BalanceMac; a balance changed without Sign no longer matches.
/// </summary>
public class BalanceIntegrityService : IBalanceIntegrityService
{
    private readonly IDataProtector _protector;

    public BalanceIntegrityService(IDataProtectionProvider provider)
    {
        _protector = provider.CreateProtector("MeldaRo.Balance");
    }

    public void Sign(User user) => user.BalanceMac = _protector.Protect(Payload(user));

    public Task VerifyAsync(User user, CancellationToken cancellationToken)
    {
        // An account never signed passes only while its balance is still at the defaults.
        if (user.BalanceMac is null)
        {
            if (user.ExportCreditsBalance != 0 || user.MonthlyExportsUsed != 0 || user.MonthlyResetAt is not null
                || user.PackageCode is not null || user.PackageExpiresAt is not null)
                throw Tampered();
            return Task.CompletedTask;
        }

        string sealedPayload;
        try
        {
            sealedPayload = _protector.Unprotect(user.BalanceMac);
        }
        catch (CryptographicException)
        {
            throw Tampered();
        }
        if (sealedPayload != Payload(user))
            throw Tampered();
        return Task.CompletedTask;
    }

    private static string Payload(User user) => string.Join('|',
        user.Id.ToString("N"),
        user.ExportCreditsBalance.ToString(CultureInfo.InvariantCulture),
        user.MonthlyExportsUsed.ToString(CultureInfo.InvariantCulture),
        user.MonthlyResetAt?.Ticks.ToString(CultureInfo.InvariantCulture),
        user.PackageCode,
        user.PackageExpiresAt?.Ticks.ToString(CultureInfo.InvariantCulture));

    private static BalanceTamperedException Tampered()
        => new("Số dư tài khoản không khớp chữ ký — liên hệ quản trị.");
}
