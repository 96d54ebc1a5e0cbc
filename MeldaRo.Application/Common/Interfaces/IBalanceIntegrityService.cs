using MeldaRo.Domain.Entities;

namespace MeldaRo.Application.Common.Interfaces;

/// <summary>
/// Signs the user's balance fields and checks them against that signature.
/// </summary>
public interface IBalanceIntegrityService
{
    /// <summary>Throws BalanceTamperedException when the balance no longer matches.</summary>
    Task VerifyAsync(User user, CancellationToken cancellationToken);

    void Sign(User user);
}
