/*
 * Request for one user's integration status, identified by user ID.
 */
using MediatR;
using MeldaRo.Application.DTOs.Integrations;

namespace MeldaRo.Application.Features.Integrations.Queries.GetIntegrationStatus;

public record GetIntegrationStatusQuery(Guid UserId)
    : IRequest<IntegrationStatusDto>;
