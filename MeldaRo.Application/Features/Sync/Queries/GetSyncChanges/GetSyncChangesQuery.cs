/*
 * Asks for one user's template and document changes after a given time.
 */
using MediatR;
using MeldaRo.Application.DTOs.Sync;

namespace MeldaRo.Application.Features.Sync.Queries.GetSyncChanges;

public record GetSyncChangesQuery(Guid UserId, DateTime Since) : IRequest<SyncChangesDto>;
