/*
 * Activates the perpetual plan for a user when a machine key verifies for this server. A key
 * already on record is either reported as already active for its owner or refused. Otherwise the
 * user's balance integrity is checked, the plan fields are set and re-signed, and the key is
 * recorded as a redeemed licence in the same save.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.DTOs.Licenses;
using MeldaRo.Domain.Entities;

namespace MeldaRo.Application.Features.Licenses.Commands.ActivateMachineLicense;

public class ActivateMachineLicenseHandler : IRequestHandler<ActivateMachineLicenseCommand, ActivateMachineLicenseResult>
{
    private const string Perpetual = "perpetual";

    private readonly IPaymentDbContext _db;
    private readonly IMachineKeyService _machineKeyService;
    private readonly IBalanceIntegrityService _balanceIntegrity;

    public ActivateMachineLicenseHandler(
        IPaymentDbContext db, IMachineKeyService machineKeyService, IBalanceIntegrityService balanceIntegrity)
    {
        _db = db;
        _machineKeyService = machineKeyService;
        _balanceIntegrity = balanceIntegrity;
    }

    public async Task<ActivateMachineLicenseResult> Handle(ActivateMachineLicenseCommand request, CancellationToken cancellationToken)
    {
        // Trimming before both the check and the lookup means " KEY " and "KEY" verify, match and
        // are stored as one nonce.
        var key = request.Key.Trim();

        // MachineKeyUnavailableException (404) and CongAnFingerprintUnavailableException (409)
        // propagate: a refusal is never an activation.
        if (!_machineKeyService.VerifyMachineKey(key))
            throw new ValidationException("Mã kích hoạt không đúng cho máy này.");

        // PerpetualLicenseService re-verifies this nonce on every export, so it holds the key.
        var existing = await _db.RedeemedLicenses.FirstOrDefaultAsync(r => r.Nonce == key, cancellationToken);
        if (existing is not null)
            return existing.UserId == request.UserId && existing.Kind == Perpetual
                ? new ActivateMachineLicenseResult { AlreadyActive = true, Plan = Perpetual }
                : throw new ConflictException("Mã kích hoạt đã được dùng cho tài khoản khác.");

        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == request.UserId, cancellationToken)
            ?? throw new NotFoundException(nameof(User), request.UserId);
        await _balanceIntegrity.VerifyAsync(user, cancellationToken);

        user.PackageCode = Perpetual;
        user.Plan = Perpetual;
        // Sign is called only after PackageCode and Plan are set, so it is given the values that
        // are saved.
        _balanceIntegrity.Sign(user);
        _db.RedeemedLicenses.Add(new RedeemedLicense
        {
            UserId = user.Id,
            Kind = Perpetual,
            Nonce = key,
            PackageCode = Perpetual,
            RedeemedAt = DateTime.UtcNow,
        });
        // One SaveChangesAsync writes the user's new plan and the redeemed-licence row together.
        await _db.SaveChangesAsync(cancellationToken);

        return new ActivateMachineLicenseResult { Activated = true, Plan = Perpetual };
    }
}
