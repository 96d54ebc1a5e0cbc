using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Domain.Entities;

namespace MeldaRo.Infrastructure.Services;

/// <summary>
/// Derives a perpetual user's effective license state. The user must carry the 'perpetual'
/// package code and have at least one 'perpetual'-kind <see cref="RedeemedLicense"/> row whose
/// nonce verifies against the current machine key via <see cref="IMachineKeyService.VerifyMachineKey"/>.
/// The resolved state is cached per user for the lifetime of this service; no database writes are made.
/// </summary>
public sealed class PerpetualLicenseService : IPerpetualLicenseService
{
    private const string PerpetualPackageCode = "perpetual";
    private const string PerpetualKind = "perpetual";

    private readonly IPaymentDbContext _db;
    private readonly IMachineKeyService _machineKeyService;
    private readonly ILogger<PerpetualLicenseService> _logger;
    /// <summary>
    /// Per-instance cache keyed by user id. Every computed state, Inactive included, is reused on
    /// later calls without querying again. Dictionary gives no protection against concurrent access
    /// from overlapping calls.
    /// </summary>
    private readonly Dictionary<Guid, PerpetualLicenseState> _cache = new();

    public PerpetualLicenseService(
        IPaymentDbContext db,
        IMachineKeyService machineKeyService,
        ILogger<PerpetualLicenseService> logger)
    {
        _db = db;
        _machineKeyService = machineKeyService;
        _logger = logger;
    }

    public async Task<bool> IsPerpetualActiveAsync(User user, CancellationToken cancellationToken = default)
    {
        var state = await ResolveStateAsync(user, cancellationToken).ConfigureAwait(false);
        return state == PerpetualLicenseState.ActiveHardware;
    }

    public async Task<PerpetualLicenseState> ResolveStateAsync(User user, CancellationToken cancellationToken = default)
    {
        // A cached state wins even if the user's package code or redeemed rows change during this
        // instance's lifetime.
        if (_cache.TryGetValue(user.Id, out var cached))
            return cached;

        var state = await ComputeStateAsync(user, cancellationToken).ConfigureAwait(false);
        _cache[user.Id] = state;
        return state;
    }

    private async Task<PerpetualLicenseState> ComputeStateAsync(User user, CancellationToken cancellationToken)
    {
        // The edition check runs first, so a disabled edition never reaches the database.
        if (!_machineKeyService.IsEditionEnabled)
            return PerpetualLicenseState.Inactive;

        if (!string.Equals(user.PackageCode, PerpetualPackageCode, StringComparison.Ordinal))
            return PerpetualLicenseState.Inactive;

        // Newest redemption first, so the most recent nonce is the first one verified.
        var nonces = await _db.RedeemedLicenses
            .Where(r => r.UserId == user.Id && r.Kind == PerpetualKind)
            .OrderByDescending(r => r.RedeemedAt)
            .Select(r => r.Nonce)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // The package code claims perpetual with nothing behind it. Forgotten keeps this apart
        // from a hardware mismatch.
        if (nonces.Count == 0)
        {
            _logger.LogWarning(
                "User {UserId} has PackageCode=perpetual but NO backing RedeemedLicense row (Kind=perpetual) exists — " +
                "treating as unbacked/forged. NOT granting unlimited exports.",
                user.Id);
            return PerpetualLicenseState.Forgotten;
        }

        // Verify each redeemed nonce, newest first; a mismatch on an older nonce must not shadow a
        // later valid one. If the machine key becomes unavailable, stop and report a mismatch state.
        foreach (var nonce in nonces)
        {
            bool matched;
            try
            {
                matched = _machineKeyService.VerifyMachineKey(nonce);
            }
            catch (MachineKeyUnavailableException mk)
            {
                _logger.LogWarning(mk, "MachineKeyService became unavailable while resolving perpetual state for user {UserId}.", user.Id);
                // Returns at once; the remaining nonces are not tried.
                return PerpetualLicenseState.ActiveHardwareMismatch;
            }

            if (matched)
                return PerpetualLicenseState.ActiveHardware;
        }

        _logger.LogInformation(
            "User {UserId} has {Count} perpetual RedeemedLicense row(s) but none verify against the current machine fingerprint — hardware change / re-issue required.",
            user.Id, nonces.Count);
        // Reached only when every nonce verified as false.
        return PerpetualLicenseState.ActiveHardwareMismatch;
    }
}
