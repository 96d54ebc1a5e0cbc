/*
 * Describes a job: a type string, a reference Guid, a status string, optional output or error
 * text, and created and updated timestamps.
 */
using System;

namespace MeldaRo.Application.DTOs.Jobs;

public class JobDto
{
    public Guid Id { get; set; }
    public string JobType { get; set; } = string.Empty;
    public Guid ReferenceId { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? Output { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
