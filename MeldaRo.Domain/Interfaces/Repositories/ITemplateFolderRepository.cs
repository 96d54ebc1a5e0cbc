/*
 * Declares folder lookups by user and by id, plus create and delete. It stands apart from
 * IRepository and returns a mutable List.
 */
using MeldaRo.Domain.Entities;

namespace MeldaRo.Domain.Interfaces.Repositories;

public interface ITemplateFolderRepository
{
    /// <summary>
    /// Takes only a user id, with no paging parameters.
    /// </summary>
    Task<List<TemplateFolder>> GetByUserIdAsync(Guid userId, CancellationToken ct = default);
    Task<TemplateFolder?> GetByIdAsync(Guid id, CancellationToken ct = default);
    Task CreateAsync(TemplateFolder folder, CancellationToken ct = default);
    Task DeleteAsync(TemplateFolder folder, CancellationToken ct = default);
}
