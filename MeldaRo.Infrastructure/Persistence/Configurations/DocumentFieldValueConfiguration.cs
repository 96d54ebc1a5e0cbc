/*
 * Maps DocumentFieldValue: each value row belongs to a document package and a template field, and
 * deleting either one deletes the value.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using MeldaRo.Domain.Entities;

namespace MeldaRo.Infrastructure.Persistence.Configurations;

public class DocumentFieldValueConfiguration : IEntityTypeConfiguration<DocumentFieldValue>
{
    public void Configure(EntityTypeBuilder<DocumentFieldValue> builder)
    {
        // Ids are set by the code (BaseEntity), never by the database.
        builder.ToTable("DocumentFieldValues");
        builder.HasKey(e => e.Id);
        builder.Property(e => e.Id).ValueGeneratedNever();

        // ValueJson is NOT NULL in the database, so a null value fails on save.
        builder.Property(v => v.ValueJson).IsRequired();
        builder.HasOne(v => v.DocumentPackage).WithMany(d => d.FieldValues).HasForeignKey(v => v.DocumentPackageId)
            .OnDelete(DeleteBehavior.Cascade);
        // Removing a field from a template also drops the values that documents stored for it.
        builder.HasOne(v => v.TemplateField).WithMany(f => f.DocumentFieldValues).HasForeignKey(v => v.TemplateFieldId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
