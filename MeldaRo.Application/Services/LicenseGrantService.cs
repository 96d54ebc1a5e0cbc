using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Domain.Entities;

namespace MeldaRo.Application.Services;

/// <summary>
/// The grant of a verified licence token, shared by the payment webhook and RedeemLicense: the
/// balance is verified, changed, re-signed and saved together with the token's nonce.
/// </summary>
public class LicenseGrantService
{
    private readonly IPaymentDbContext _db;
    private readonly IBalanceIntegrityService _balanceIntegrity;

    public LicenseGrantService(IPaymentDbContext db, IBalanceIntegrityService balanceIntegrity)
    {
        _db = db;
        _balanceIntegrity = balanceIntegrity;
    }

    public async Task ApplyGrantAsync(
        User user, LicenseTokenPayload tokenPayload, DateTime redeemedAt, string? hwFingerprint,
        CancellationToken ct)
    {
        // Verify the stored balance BEFORE acting on it.
        await _balanceIntegrity.VerifyAsync(user, ct);

        var now = DateTime.UtcNow;
        // The changes to the tracked user are saved only by the single SaveChangesAsync below.
        user.LastSeenAt = now;

        switch (tokenPayload.Kind)
        {
            case "credit_pack":
            case "free_bonus":
                // "is not > 0" rejects both null and non-positive credits. The exception
                // propagates with nothing saved and no nonce recorded, so a retry can try again.
                if (tokenPayload.Credits is not > 0)
                    throw new InvalidOperationException("credit_pack token missing valid credits field.");
                user.ExportCreditsBalance += tokenPayload.Credits.Value;
                break;

            case "subscription":
                if (tokenPayload.Days is not > 0)
                    throw new InvalidOperationException("subscription token missing valid days field.");
                // Renewing the same, still-active package extends it from its current expiry.
                // Example: 5 days left plus 30 gives 35. A different or expired package restarts
                // at now + Days.
                if (user.PackageCode == tokenPayload.Code &&
                    user.PackageExpiresAt.HasValue && user.PackageExpiresAt.Value > now)
                    user.PackageExpiresAt = user.PackageExpiresAt.Value.AddDays(tokenPayload.Days.Value);
                else
                    user.PackageExpiresAt = now.AddDays(tokenPayload.Days.Value);
                user.PackageCode = tokenPayload.Code;
                user.Plan = tokenPayload.Code;
                // A subscription grant resets the monthly usage counter and its reset time.
                user.MonthlyExportsUsed = 0;
                user.MonthlyResetAt = now;
                break;

            default:
                // Unknown kinds throw before the nonce is stored, so the token stays unredeemed.
                throw new InvalidOperationException($"Unsupported license kind: '{tokenPayload.Kind}'.");
        }

        // Rebind the signature over the new balance.
        _balanceIntegrity.Sign(user);

        // Record nonce in same SaveChanges — atomic: grant + replay-protection are
        // committed or neither is committed (no partial state on unexpected exception).
        var redeemed = new RedeemedLicense
        {
            UserId = user.Id,
            Nonce = tokenPayload.Nonce,
            PackageCode = tokenPayload.Code,
            Kind = tokenPayload.Kind,
            CreditsGranted = tokenPayload.Credits,
            DaysGranted = tokenPayload.Days,
            MonthlyGranted = tokenPayload.Monthly,
            RedeemedAt = redeemedAt,
            HwFingerprint = hwFingerprint,
        };
        _db.RedeemedLicenses.Add(redeemed);
        // One save commits the balance or plan change together with the nonce record, so a failure
        // leaves neither.
        await _db.SaveChangesAsync(ct);
    }
}
