using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using MeldaRo.Domain.Entities;

namespace MeldaRo.Infrastructure.Persistence.Configurations;

public class UserIntegrationConfiguration : IEntityTypeConfiguration<UserIntegration>
{
    public void Configure(EntityTypeBuilder<UserIntegration> builder)
    {
        // Ids are set by the code (BaseEntity), never by the database.
        builder.ToTable("UserIntegrations");
        builder.HasKey(e => e.Id);
        builder.Property(e => e.Id).ValueGeneratedNever();

        // At most one integration row per user.
        builder.HasIndex(i => i.UserId).IsUnique();
        builder.HasOne(i => i.User).WithOne(u => u.Integration)
            .HasForeignKey<UserIntegration>(i => i.UserId).OnDelete(DeleteBehavior.Cascade);
    }
}
