/*
 * Tracks one job for a user: its type, status, a reference id, and optional output or error text.
 */
using MeldaRo.Domain.Common;
using MeldaRo.Domain.Enums;

namespace MeldaRo.Domain.Entities;

public class Job : BaseEntity
{
    public Guid UserId { get; set; }
    public JobType JobType { get; set; }
    public JobStatus Status { get; set; }
    public Guid ReferenceId { get; set; }
    public string? Output { get; set; }
    public string? ErrorMessage { get; set; }

    // Navigation property
    public User User { get; set; } = null!;
}
