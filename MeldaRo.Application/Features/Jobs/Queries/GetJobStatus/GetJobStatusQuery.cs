/*
 * Request for a job's status as a JobDto, keyed by job ID and user ID.
 */
using MediatR;
using MeldaRo.Application.DTOs.Jobs;

namespace MeldaRo.Application.Features.Jobs.Queries.GetJobStatus;

public record GetJobStatusQuery(Guid JobId, Guid UserId) : IRequest<JobDto>;
