/*
 * Looks up, pages and counts User rows through the generic repository's _dbSet, lower-casing the
 * email argument before comparing it with the stored value.
 */
using Microsoft.EntityFrameworkCore;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces.Repositories;

namespace MeldaRo.Infrastructure.Persistence.Repositories;

public class UserRepository : Repository<User>, IUserRepository
{
    public UserRepository(ApplicationDbContext context) : base(context) { }

    public async Task<User?> GetByEmailAsync(string email, CancellationToken cancellationToken = default)
    {
        // Only the argument is lower-cased, so a match depends on stored emails already being
        // lower-case.
        return await _dbSet.FirstOrDefaultAsync(u => u.Email == email.ToLowerInvariant(), cancellationToken);
    }

    public async Task<bool> EmailExistsAsync(string email, CancellationToken cancellationToken = default)
    {
        return await _dbSet.AnyAsync(u => u.Email == email.ToLowerInvariant(), cancellationToken);
    }

    public async Task<IReadOnlyList<User>> GetAllPagedAsync(int page, int limit, CancellationToken cancellationToken = default)
    {
        // Oldest users come first. Pages are 1-based, so page 2 with limit 10 skips 10 rows.
        return await _dbSet
            .OrderBy(u => u.CreatedAt)
            .Skip((page - 1) * limit)
            .Take(limit)
            .ToListAsync(cancellationToken);
    }

    public async Task<int> CountAsync(CancellationToken cancellationToken = default)
    {
        return await _dbSet.CountAsync(cancellationToken);
    }
}
