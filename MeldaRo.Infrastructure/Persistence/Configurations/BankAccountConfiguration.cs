/*
 * Maps the BankAccount entity to the BankAccounts table, keyed on Id. The four bank detail columns
 * are required and length-capped, while the two audit user columns are only length-capped.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using MeldaRo.Domain.Entities;

namespace MeldaRo.Infrastructure.Persistence.Configurations;

public class BankAccountConfiguration : IEntityTypeConfiguration<BankAccount>
{
    public void Configure(EntityTypeBuilder<BankAccount> builder)
    {
        builder.ToTable("BankAccounts");
        builder.HasKey(b => b.Id);

        builder.Property(b => b.BankName).IsRequired().HasMaxLength(100);
        builder.Property(b => b.BankBin).IsRequired().HasMaxLength(20);
        builder.Property(b => b.AccountNumber).IsRequired().HasMaxLength(50);
        builder.Property(b => b.AccountHolder).IsRequired().HasMaxLength(200);
        // CreatedBy and UpdatedBy have no IsRequired call, so their nullability follows the
        // entity's property types.
        builder.Property(b => b.CreatedBy).HasMaxLength(256);
        builder.Property(b => b.UpdatedBy).HasMaxLength(256);

    }
}
