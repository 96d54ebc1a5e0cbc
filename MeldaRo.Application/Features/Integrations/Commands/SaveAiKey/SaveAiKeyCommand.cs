using MediatR;

namespace MeldaRo.Application.Features.Integrations.Commands.SaveAiKey;

/// <summary>
/// Saves (upserts) an AI provider API key for the given user.
/// The key is encrypted before persistence and never returned to the caller.
/// </summary>
public record SaveAiKeyCommand(Guid UserId, string Provider, string ApiKey) : IRequest;
