/*
 * Maps TemplateFileField, the link table between template files and template fields. Each pair may
 * appear only once, and a link is deleted when either its file or its field is deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using MeldaRo.Domain.Entities;

namespace MeldaRo.Infrastructure.Persistence.Configurations;

public class TemplateFileFieldConfiguration : IEntityTypeConfiguration<TemplateFileField>
{
    public void Configure(EntityTypeBuilder<TemplateFileField> builder)
    {
        // Ids are set by the code (BaseEntity), never by the database.
        builder.ToTable("TemplateFileFields");
        builder.HasKey(e => e.Id);
        builder.Property(e => e.Id).ValueGeneratedNever();

        // One link per file and field.
        builder.HasIndex(l => new { l.TemplateFileId, l.TemplateFieldId }).IsUnique();
        // Both sides cascade: removing a file drops its links but leaves the shared fields in
        // place, and removing a field drops its links from every file.
        builder.HasOne(l => l.TemplateFile).WithMany(f => f.FileFields).HasForeignKey(l => l.TemplateFileId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.HasOne(l => l.TemplateField).WithMany(f => f.FileFields).HasForeignKey(l => l.TemplateFieldId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
