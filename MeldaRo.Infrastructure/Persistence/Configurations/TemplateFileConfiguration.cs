using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using MeldaRo.Domain.Entities;

namespace MeldaRo.Infrastructure.Persistence.Configurations;

public class TemplateFileConfiguration : IEntityTypeConfiguration<TemplateFile>
{
    public void Configure(EntityTypeBuilder<TemplateFile> builder)
    {
        // Ids are set by the code (BaseEntity), never by the database.
        builder.ToTable("TemplateFiles");
        builder.HasKey(e => e.Id);
        builder.Property(e => e.Id).ValueGeneratedNever();

        builder.Property(f => f.OriginalName).IsRequired().HasMaxLength(500);
        builder.Property(f => f.OriginalBackupPath).HasMaxLength(1000);
        // Deleting a template deletes its files and their field links.
        builder.HasOne(f => f.TemplatePackage).WithMany(t => t.TemplateFiles).HasForeignKey(f => f.TemplatePackageId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
