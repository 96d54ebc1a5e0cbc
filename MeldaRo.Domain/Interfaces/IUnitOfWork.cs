/*
 * Exposes six repositories through one disposable unit, with SaveChangesAsync as the single save
 * call declared for all of them; it returns an int.
 */
using MeldaRo.Domain.Interfaces.Repositories;

namespace MeldaRo.Domain.Interfaces;

public interface IUnitOfWork : IDisposable
{
    ITemplateRepository    Templates { get; }
    ITemplateFolderRepository Folders { get; }
    IDocumentRepository    Documents { get; }
    IUserRepository        Users     { get; }
    IIntegrationRepository Integrations { get; }
    IJobRepository         Jobs      { get; }

    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
