/*
 * Adds lookup and existence checks by email, plus paged listing and a total count over all users.
 */
using MeldaRo.Domain.Entities;

namespace MeldaRo.Domain.Interfaces.Repositories;

public interface IUserRepository : IRepository<User>
{
    Task<User?> GetByEmailAsync(string email, CancellationToken cancellationToken = default);
    Task<bool> EmailExistsAsync(string email, CancellationToken cancellationToken = default);
    /// <summary>
    /// Pair with CountAsync to work out the number of pages.
    /// </summary>
    Task<IReadOnlyList<User>> GetAllPagedAsync(int page, int limit, CancellationToken cancellationToken = default);
    Task<int> CountAsync(CancellationToken cancellationToken = default);
}
