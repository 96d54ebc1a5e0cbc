/*
 * Maps TemplateField: each field belongs to one template package and is deleted with it. FieldKey
 * is required and limited to 200 characters, and CandidateRawText to 500.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using MeldaRo.Domain.Entities;

namespace MeldaRo.Infrastructure.Persistence.Configurations;

public class TemplateFieldConfiguration : IEntityTypeConfiguration<TemplateField>
{
    public void Configure(EntityTypeBuilder<TemplateField> builder)
    {
        // Ids are set by the code (BaseEntity), never by the database.
        builder.ToTable("TemplateFields");
        builder.HasKey(e => e.Id);
        builder.Property(e => e.Id).ValueGeneratedNever();

        // FieldKey has no unique index, so keeping one field per key in a package depends on
        // callers, such as the template ingest, looking a field up by key before adding it.
        builder.Property(f => f.FieldKey).IsRequired().HasMaxLength(200);
        builder.Property(f => f.CandidateRawText).HasMaxLength(500);
        builder.HasOne(f => f.TemplatePackage).WithMany(t => t.TemplateFields).HasForeignKey(f => f.TemplatePackageId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
