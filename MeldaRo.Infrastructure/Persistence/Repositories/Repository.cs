/*
 * Serves as the generic base repository over one entity set of ApplicationDbContext. Subclasses
 * reuse the protected context and set for their own queries. Every method either reads or stages a
 * change, and saving is left to the caller.
 */
using Microsoft.EntityFrameworkCore;
using MeldaRo.Domain.Common;
using MeldaRo.Domain.Interfaces.Repositories;

namespace MeldaRo.Infrastructure.Persistence.Repositories;

public class Repository<T> : IRepository<T> where T : BaseEntity
{
    protected readonly ApplicationDbContext _context;
    protected readonly DbSet<T> _dbSet;

    public Repository(ApplicationDbContext context)
    {
        _context = context;
        _dbSet = context.Set<T>();
    }

    /// <summary>
    /// FindAsync checks entities the context already tracks before querying the database. It
    /// returns null when no row has the id.
    /// </summary>
    public async Task<T?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _dbSet.FindAsync(new object[] { id }, cancellationToken);
    }

    /// <summary>
    /// Loads the entire table into memory with no paging or filter.
    /// </summary>
    public async Task<IReadOnlyList<T>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        return await _dbSet.ToListAsync(cancellationToken);
    }

    public async Task<T> AddAsync(T entity, CancellationToken cancellationToken = default)
    {
        await _dbSet.AddAsync(entity, cancellationToken);
        return entity;
    }

    /// <summary>
    /// Marking the entry Modified attaches a detached entity and flags every property, so a save
    /// updates all columns.
    /// </summary>
    public Task UpdateAsync(T entity, CancellationToken cancellationToken = default)
    {
        _context.Entry(entity).State = EntityState.Modified;
        return Task.CompletedTask;
    }

    public Task DeleteAsync(T entity, CancellationToken cancellationToken = default)
    {
        // Hard delete: takes effect when the caller calls SaveChangesAsync.
        _dbSet.Remove(entity);
        return Task.CompletedTask;
    }
}
