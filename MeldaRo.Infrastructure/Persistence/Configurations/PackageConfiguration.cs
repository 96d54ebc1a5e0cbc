/*
 * Maps Package to the Packages table: a code-assigned id and a required Code of up to 100
 * characters that must be unique across all rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using MeldaRo.Domain.Entities;

namespace MeldaRo.Infrastructure.Persistence.Configurations;

public class PackageConfiguration : IEntityTypeConfiguration<Package>
{
    public void Configure(EntityTypeBuilder<Package> builder)
    {
        // Ids are set by the code (BaseEntity), never by the database.
        builder.ToTable("Packages");
        builder.HasKey(e => e.Id);
        builder.Property(e => e.Id).ValueGeneratedNever();

        builder.Property(p => p.Code).IsRequired().HasMaxLength(100);
        // Saving a second Package with an existing Code fails with a DbUpdateException.
        builder.HasIndex(p => p.Code).IsUnique();
    }
}
