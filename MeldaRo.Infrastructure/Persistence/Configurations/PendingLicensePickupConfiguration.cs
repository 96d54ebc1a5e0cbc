using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using MeldaRo.Domain.Entities;

namespace MeldaRo.Infrastructure.Persistence.Configurations;

public class PendingLicensePickupConfiguration : IEntityTypeConfiguration<PendingLicensePickup>
{
    public void Configure(EntityTypeBuilder<PendingLicensePickup> builder)
    {
        // Ids are set by the code (BaseEntity), never by the database.
        builder.ToTable("PendingLicensePickups");
        builder.HasKey(e => e.Id);
        builder.Property(e => e.Id).ValueGeneratedNever();

        builder.HasIndex(p => p.Token).IsUnique();
        builder.HasIndex(p => new { p.Phone, p.PickedUpAt, p.ExpiresAt });
        // Two pickups of one row race on PickedUpAt; the loser gets a DbUpdateException.
        builder.Property(p => p.PickedUpAt).IsConcurrencyToken();
    }
}
