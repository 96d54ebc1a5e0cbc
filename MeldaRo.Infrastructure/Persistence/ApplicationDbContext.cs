/*
 * Exposes one DbSet for each persisted entity and also serves as IPaymentDbContext, so payment
 * code and the unit of work can share one instance. Model configuration is gathered from the
 * IEntityTypeConfiguration classes in this assembly.
 */
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Domain.Common;
using MeldaRo.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace MeldaRo.Infrastructure.Persistence;

/// <summary>
/// The one database context; entity configuration comes from the classes in Configurations.
/// Saving stamps UpdatedAt on every modified entity, which sync reads.
/// </summary>
public class ApplicationDbContext : DbContext, IPaymentDbContext
{
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
    {
    }

    public DbSet<User> Users => Set<User>();
    public DbSet<UserIntegration> UserIntegrations => Set<UserIntegration>();
    public DbSet<TemplateFolder> TemplateFolders => Set<TemplateFolder>();
    public DbSet<TemplatePackage> TemplatePackages => Set<TemplatePackage>();
    public DbSet<TemplateFile> TemplateFiles => Set<TemplateFile>();
    public DbSet<TemplateField> TemplateFields => Set<TemplateField>();
    public DbSet<TemplateFieldOverride> TemplateFieldOverrides => Set<TemplateFieldOverride>();
    public DbSet<TemplateFileField> TemplateFileFields => Set<TemplateFileField>();
    public DbSet<DocumentPackage> DocumentPackages => Set<DocumentPackage>();
    public DbSet<DocumentFieldValue> DocumentFieldValues => Set<DocumentFieldValue>();
    public DbSet<DocumentOutput> DocumentOutputs => Set<DocumentOutput>();
    public DbSet<Job> Jobs => Set<Job>();
    public DbSet<Package> Packages => Set<Package>();
    public DbSet<RedeemedLicense> RedeemedLicenses => Set<RedeemedLicense>();
    public DbSet<PendingLicensePickup> PendingLicensePickups => Set<PendingLicensePickup>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Any IEntityTypeConfiguration class added to this assembly takes effect without being
        // listed here.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(ApplicationDbContext).Assembly);
    }

    /// <summary>
    /// Only this async overload is overridden, so the synchronous SaveChanges writes without
    /// stamping UpdatedAt.
    /// </summary>
    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // One timestamp per save, so all entities modified in the same call get the same
        // UpdatedAt.
        var now = DateTime.UtcNow;
        foreach (var entry in ChangeTracker.Entries<BaseEntity>())
        {
            // Only Modified entries are stamped: Added ones are not, and entities that do not
            // derive from BaseEntity are skipped.
            if (entry.State == EntityState.Modified)
                entry.Entity.UpdatedAt = now;
        }
        return base.SaveChangesAsync(cancellationToken);
    }
}
