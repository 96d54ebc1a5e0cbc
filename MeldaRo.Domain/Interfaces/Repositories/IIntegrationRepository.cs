/*
 * Reads and upserts a user's integration settings; it does not extend IRepository.
 */
using MeldaRo.Domain.Entities;

namespace MeldaRo.Domain.Interfaces.Repositories;

public interface IIntegrationRepository
{
    Task<UserIntegration?> GetByUserIdAsync(Guid userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the stored UserIntegration, whether the row was inserted or updated.
    /// </summary>
    Task<UserIntegration> UpsertAsync(UserIntegration integration, CancellationToken cancellationToken = default);
}
