/*
 * Redeems a signed licence token for a user. The token is verified, its nonce must not have been
 * redeemed before, and the user must exist. A "subscription" token also needs its package, and any
 * other Kind is reported as a credit top-up. LicenseGrantService then applies the grant, and the
 * result is filled from the token, the package and the user as they stand after it.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.DTOs.Licenses;
using MeldaRo.Application.Services;
using MeldaRo.Domain.Entities;

namespace MeldaRo.Application.Features.Licenses.Commands.RedeemLicense;

public class RedeemLicenseHandler : IRequestHandler<RedeemLicenseCommand, RedeemLicenseResult>
{
    private readonly IPaymentDbContext _db;
    private readonly ILicenseKeyVerifier _verifier;
    private readonly ICongAnFingerprintProvider _fingerprintProvider;
    private readonly LicenseGrantService _grants;
    private readonly ILogger<RedeemLicenseHandler> _logger;

    public RedeemLicenseHandler(
        IPaymentDbContext db,
        ILicenseKeyVerifier verifier,
        ICongAnFingerprintProvider fingerprintProvider,
        LicenseGrantService grants,
        ILogger<RedeemLicenseHandler> logger)
    {
        _db = db;
        _verifier = verifier;
        _fingerprintProvider = fingerprintProvider;
        _grants = grants;
        _logger = logger;
    }

    public async Task<RedeemLicenseResult> Handle(RedeemLicenseCommand request, CancellationToken cancellationToken)
    {
        // A refused token throws InvalidLicenseTokenException (422).
        var tokenPayload = _verifier.Verify(request.Token);

        // A reused nonce is refused before the user is even loaded, and with a ValidationException
        // rather than a conflict.
        if (await _db.RedeemedLicenses.AnyAsync(r => r.Nonce == tokenPayload.Nonce, cancellationToken))
            throw new ValidationException("Mã bản quyền này đã được sử dụng.");

        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken)
            ?? throw new NotFoundException(nameof(User), request.UserId);

        // A subscription's package supplies the monthly quota that exports read.
        var isPackage = tokenPayload.Kind == "subscription";
        Package? package = null;
        if (isPackage)
            package = await _db.Packages.FirstOrDefaultAsync(p => p.Code == tokenPayload.Code, cancellationToken)
                ?? throw new NotFoundException(nameof(Package), tokenPayload.Code);

        // Empty: this server's machine code. A mismatch with the token's hwCode is a warning only.
        var hwFingerprint = !string.IsNullOrWhiteSpace(request.HwFingerprint) ? request.HwFingerprint
            : _fingerprintProvider.TryGetFingerprint(out var fingerprint) ? fingerprint : null;
        // A null fingerprint also counts as a mismatch whenever the token carries a hwCode.
        if (tokenPayload.HwCode is not null && hwFingerprint != tokenPayload.HwCode)
            _logger.LogWarning("RedeemLicense: user {UserId} redeems nonce {Nonce} on another machine than its hwCode.",
                user.Id, tokenPayload.Nonce);

        await _grants.ApplyGrantAsync(user, tokenPayload, DateTime.UtcNow, hwFingerprint, cancellationToken);

        // A "subscription" token for code "pro" gives Kind "PackagePurchase", CreditsAdded null
        // and the package's MonthlyExportQuota. Any other token gives "CreditTopupPack", its
        // Credits, and null expiry and quota. NewCreditsBalance is read from user after
        // ApplyGrantAsync returns.
        return new RedeemLicenseResult
        {
            Kind = isPackage ? "PackagePurchase" : "CreditTopupPack",
            CreditsAdded = isPackage ? null : tokenPayload.Credits,
            NewCreditsBalance = user.ExportCreditsBalance,
            PackageCode = tokenPayload.Code,
            PackageExpiresAt = isPackage ? user.PackageExpiresAt : null,
            MonthlyExportQuota = package?.MonthlyExportQuota,
        };
    }
}
