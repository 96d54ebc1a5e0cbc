/*
 * Connection-test request whose optional key and model fall back to stored or default values.
 */
using MediatR;
using MeldaRo.Application.DTOs.Integrations;

namespace MeldaRo.Application.Features.Integrations.Commands.TestAiConnection;

public record TestAiConnectionCommand(Guid UserId, string Provider, string? ApiKey, string? ModelId) : IRequest<AiTestResultDto>;
