using MediatR;

namespace MeldaRo.Application.Features.Integrations.Commands.DeleteAiKey;

/// <summary>
/// Removes the stored API key for the specified AI provider from the user's
/// integration settings. Provider is a case-insensitive string resolved in
/// the handler (Gemini | OpenAI | Claude).
/// </summary>
public record DeleteAiKeyCommand(Guid UserId, string Provider) : IRequest;
