using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using MeldaRo.Domain.Entities;

namespace MeldaRo.Infrastructure.Persistence.Configurations;

public class RedeemedLicenseConfiguration : IEntityTypeConfiguration<RedeemedLicense>
{
    public void Configure(EntityTypeBuilder<RedeemedLicense> builder)
    {
        // Ids are set by the code (BaseEntity), never by the database.
        builder.ToTable("RedeemedLicenses");
        builder.HasKey(e => e.Id);
        builder.Property(e => e.Id).ValueGeneratedNever();

        // A nonce is redeemed once.
        builder.Property(r => r.Nonce).IsRequired().HasMaxLength(200);
        builder.HasIndex(r => r.Nonce).IsUnique();
        builder.HasIndex(r => new { r.UserId, r.Kind, r.RedeemedAt });
    }
}
