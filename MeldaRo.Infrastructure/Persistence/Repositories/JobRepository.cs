/*
 * Adds job lookup, creation and a time-stamping update on top of the generic repository. All
 * writes are staged for the caller to save.
 */
using Microsoft.EntityFrameworkCore;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces.Repositories;

namespace MeldaRo.Infrastructure.Persistence.Repositories;

public class JobRepository : Repository<Job>, IJobRepository
{
    public JobRepository(ApplicationDbContext context) : base(context) { }

    /// <summary>
    /// Always queries through FirstOrDefaultAsync, whereas the base class uses FindAsync, which can
    /// return an already-tracked instance without a database round trip.
    /// </summary>
    public async Task<Job?> GetByIdAsync(Guid jobId, CancellationToken cancellationToken = default)
    {
        return await _dbSet
            .FirstOrDefaultAsync(j => j.Id == jobId, cancellationToken);
    }

    public async Task<Job> CreateAsync(Job job, CancellationToken cancellationToken = default)
    {
        await _dbSet.AddAsync(job, cancellationToken);
        return job;
    }

    /// <summary>
    /// Stamps UpdatedAt in UTC before marking the job Modified, so the new time is written along
    /// with every other column.
    /// </summary>
    public Task UpdateAsync(Job job, CancellationToken cancellationToken = default)
    {
        job.UpdatedAt = DateTime.UtcNow;
        _context.Entry(job).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
        return Task.CompletedTask;
    }
}
