/*
 * Parameterless request for the full list of available AI models.
 */
using MediatR;
using MeldaRo.Application.DTOs.Integrations;

namespace MeldaRo.Application.Features.Integrations.Queries.GetAiModels;

public record GetAiModelsQuery() : IRequest<List<AiModelDto>>;
