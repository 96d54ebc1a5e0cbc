using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using MeldaRo.Domain.Entities;

namespace MeldaRo.Infrastructure.Persistence.Configurations;

public class TemplatePackageConfiguration : IEntityTypeConfiguration<TemplatePackage>
{
    public void Configure(EntityTypeBuilder<TemplatePackage> builder)
    {
        // Ids are set by the code (BaseEntity), never by the database.
        builder.ToTable("TemplatePackages");
        builder.HasKey(e => e.Id);
        builder.Property(e => e.Id).ValueGeneratedNever();

        builder.Property(t => t.Name).IsRequired().HasMaxLength(200);
        builder.HasIndex(t => new { t.UserId, t.FolderId });
        builder.HasOne(t => t.User).WithMany(u => u.TemplatePackages).HasForeignKey(t => t.UserId)
            .OnDelete(DeleteBehavior.Cascade);
        // Deleting a folder without its templates moves them to the root.
        builder.HasOne(t => t.Folder).WithMany(f => f.Templates).HasForeignKey(t => t.FolderId)
            .OnDelete(DeleteBehavior.SetNull);
        builder.Property(t => t.CreatedBy).HasMaxLength(256);
        builder.Property(t => t.UpdatedBy).HasMaxLength(256);
    }
}
