/*
 * Groups the six repositories over one ApplicationDbContext, so work done through any of them is
 * committed together by a single SaveChangesAsync call.
 */
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Repositories;
using MeldaRo.Infrastructure.Persistence.Repositories;

namespace MeldaRo.Infrastructure.Persistence;

/// <summary>
/// The repositories over the request's one context. The container owns the context, so Dispose
/// leaves it alone.
/// </summary>
public sealed class UnitOfWork : IUnitOfWork
{
    private readonly ApplicationDbContext _context;

    public UnitOfWork(ApplicationDbContext context)
    {
        _context = context;
        // Each repository gets this same context, so one save commits the changes made through any
        // of them.
        Templates = new TemplateRepository(context);
        Folders = new TemplateFolderRepository(context);
        Documents = new DocumentRepository(context);
        Users = new UserRepository(context);
        Integrations = new IntegrationRepository(context);
        Jobs = new JobRepository(context);
    }

    public ITemplateRepository Templates { get; }
    public ITemplateFolderRepository Folders { get; }
    public IDocumentRepository Documents { get; }
    public IUserRepository Users { get; }
    public IIntegrationRepository Integrations { get; }
    public IJobRepository Jobs { get; }

    /// <summary>
    /// Saves every pending change the shared context tracks, including changes made outside these
    /// repositories.
    /// </summary>
    public Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        => _context.SaveChangesAsync(cancellationToken);

    public void Dispose()
    {
    }
}
