/*
 * Maps TemplateFieldOverride as the optional one-to-one companion of a TemplateField. The foreign
 * key is on the override, a unique index allows at most one override per field, and deleting the
 * field deletes its override.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using MeldaRo.Domain.Entities;

namespace MeldaRo.Infrastructure.Persistence.Configurations;

public class TemplateFieldOverrideConfiguration : IEntityTypeConfiguration<TemplateFieldOverride>
{
    public void Configure(EntityTypeBuilder<TemplateFieldOverride> builder)
    {
        // Ids are set by the code (BaseEntity), never by the database.
        builder.ToTable("TemplateFieldOverrides");
        builder.HasKey(e => e.Id);
        builder.Property(e => e.Id).ValueGeneratedNever();

        // One override per field.
        builder.HasIndex(o => o.TemplateFieldId).IsUnique();
        // In a one-to-one, the generic argument on HasForeignKey states which side holds the key.
        builder.HasOne(o => o.TemplateField).WithOne(f => f.Override)
            .HasForeignKey<TemplateFieldOverride>(o => o.TemplateFieldId).OnDelete(DeleteBehavior.Cascade);
    }
}
