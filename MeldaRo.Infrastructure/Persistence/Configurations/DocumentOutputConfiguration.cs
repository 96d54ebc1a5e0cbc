using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using MeldaRo.Domain.Entities;

namespace MeldaRo.Infrastructure.Persistence.Configurations;

public class DocumentOutputConfiguration : IEntityTypeConfiguration<DocumentOutput>
{
    public void Configure(EntityTypeBuilder<DocumentOutput> builder)
    {
        // Ids are set by the code (BaseEntity), never by the database.
        builder.ToTable("DocumentOutputs");
        builder.HasKey(e => e.Id);
        builder.Property(e => e.Id).ValueGeneratedNever();

        builder.HasIndex(o => new { o.DocumentPackageId, o.ExportVersion });
        builder.HasOne(o => o.DocumentPackage).WithMany(d => d.Outputs).HasForeignKey(o => o.DocumentPackageId)
            .OnDelete(DeleteBehavior.Cascade);
        // An output outlives the template file it was made from.
        builder.HasOne(o => o.TemplateFile).WithMany().HasForeignKey(o => o.TemplateFileId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
