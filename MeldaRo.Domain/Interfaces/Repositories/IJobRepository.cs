/*
 * Adds create, update and fetch-by-id methods for Job on top of the generic IRepository members.
 */
using MeldaRo.Domain.Entities;

namespace MeldaRo.Domain.Interfaces.Repositories;

public interface IJobRepository : IRepository<Job>
{
    Task<Job?> GetByIdAsync(Guid jobId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the created Job.
    /// </summary>
    Task<Job> CreateAsync(Job job, CancellationToken cancellationToken = default);
    Task UpdateAsync(Job job, CancellationToken cancellationToken = default);
}
