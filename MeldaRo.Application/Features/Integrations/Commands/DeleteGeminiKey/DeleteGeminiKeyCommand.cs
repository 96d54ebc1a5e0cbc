using MediatR;

namespace MeldaRo.Application.Features.Integrations.Commands.DeleteGeminiKey;

/// <summary>
/// Removes the stored Gemini API key for the specified user by clearing
/// the GeminiApiKeyEnc column. The handler throws a NotFoundException if no
/// integration row exists.
/// </summary>
public record DeleteGeminiKeyCommand(Guid UserId) : IRequest;
