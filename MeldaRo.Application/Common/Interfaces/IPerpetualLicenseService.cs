using MeldaRo.Domain.Entities;

namespace MeldaRo.Application.Common.Interfaces;

public interface IPerpetualLicenseService
{
    Task<bool> IsPerpetualActiveAsync(User user, CancellationToken cancellationToken = default);

    Task<PerpetualLicenseState> ResolveStateAsync(User user, CancellationToken cancellationToken = default);
}

public enum PerpetualLicenseState
{
    /// <summary>Edition off, or the user holds no perpetual plan.</summary>
    Inactive,
    /// <summary>The plan says perpetual but no perpetual licence row backs it.</summary>
    Forgotten,
    /// <summary>A stored machine key verifies on this machine.</summary>
    ActiveHardware,
    /// <summary>No stored machine key verifies on this machine.</summary>
    ActiveHardwareMismatch
}
