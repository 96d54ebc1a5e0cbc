/*
 * Maps TemplateFolder to the TemplateFolders table for Entity Framework Core: a key the code
 * assigns, a required name, an index on (UserId, ParentId), deletion along with the owning user,
 * and a restricted link from each folder to its parent folder.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using MeldaRo.Domain.Entities;

namespace MeldaRo.Infrastructure.Persistence.Configurations;

public class TemplateFolderConfiguration : IEntityTypeConfiguration<TemplateFolder>
{
    public void Configure(EntityTypeBuilder<TemplateFolder> builder)
    {
        // Ids are set by the code (BaseEntity), never by the database.
        builder.ToTable("TemplateFolders");
        builder.HasKey(e => e.Id);
        builder.Property(e => e.Id).ValueGeneratedNever();

        builder.Property(f => f.Name).IsRequired().HasMaxLength(200);
        // UserId leads this composite index, so the index also serves queries that filter by user
        // alone.
        builder.HasIndex(f => new { f.UserId, f.ParentId });
        builder.HasOne(f => f.User).WithMany().HasForeignKey(f => f.UserId).OnDelete(DeleteBehavior.Cascade);
        // DeleteFolderHandler deletes the subtree itself.
        builder.HasOne(f => f.Parent).WithMany(f => f.Children).HasForeignKey(f => f.ParentId)
            .OnDelete(DeleteBehavior.Restrict);
        builder.Property(f => f.CreatedBy).HasMaxLength(256);
        builder.Property(f => f.UpdatedBy).HasMaxLength(256);
    }
}
