/*
 * Maps DocumentPackage with a required name of up to 300 characters, an index on user and
 * template, and cascade deletes from both the owning user and the template package.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using MeldaRo.Domain.Entities;

namespace MeldaRo.Infrastructure.Persistence.Configurations;

public class DocumentPackageConfiguration : IEntityTypeConfiguration<DocumentPackage>
{
    public void Configure(EntityTypeBuilder<DocumentPackage> builder)
    {
        // Ids are set by the code (BaseEntity), never by the database.
        builder.ToTable("DocumentPackages");
        builder.HasKey(e => e.Id);
        builder.Property(e => e.Id).ValueGeneratedNever();

        builder.Property(d => d.Name).IsRequired().HasMaxLength(300);
        // UserId comes first in the composite index, so the index also serves queries that filter
        // on UserId alone.
        builder.HasIndex(d => new { d.UserId, d.TemplatePackageId });
        builder.HasOne(d => d.User).WithMany(u => u.DocumentPackages).HasForeignKey(d => d.UserId)
            .OnDelete(DeleteBehavior.Cascade);
        // Deleting a template package deletes every document package made from it. Through their
        // own cascades, this also deletes their values and outputs.
        builder.HasOne(d => d.TemplatePackage).WithMany(t => t.DocumentPackages).HasForeignKey(d => d.TemplatePackageId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.Property(d => d.CreatedBy).HasMaxLength(256);
        builder.Property(d => d.UpdatedBy).HasMaxLength(256);
    }
}
