/*
 * Defines the common async create, read, update and delete contract for any BaseEntity subtype,
 * keyed by the Guid that BaseEntity.Id holds.
 */
using MeldaRo.Domain.Common;

namespace MeldaRo.Domain.Interfaces.Repositories;

public interface IRepository<T> where T : BaseEntity
{
    /// <summary>
    /// The nullable return covers an id that matches no entity.
    /// </summary>
    Task<T?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<T>> GetAllAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the entity after it is added.
    /// </summary>
    Task<T> AddAsync(T entity, CancellationToken cancellationToken = default);
    Task UpdateAsync(T entity, CancellationToken cancellationToken = default);
    Task DeleteAsync(T entity, CancellationToken cancellationToken = default);
}
