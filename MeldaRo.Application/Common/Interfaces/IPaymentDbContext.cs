using MeldaRo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace MeldaRo.Application.Common.Interfaces;

/// <summary>
/// The balance, package and licence tables, for handlers that work on them directly.
/// </summary>
public interface IPaymentDbContext
{
    DbSet<User> Users { get; }
    DbSet<Package> Packages { get; }
    DbSet<RedeemedLicense> RedeemedLicenses { get; }
    DbSet<PendingLicensePickup> PendingLicensePickups { get; }

    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
