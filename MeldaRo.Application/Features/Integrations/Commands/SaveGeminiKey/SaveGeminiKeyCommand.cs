/*
 * Request, with no response value, carrying a user ID and a plaintext Gemini API key.
 */
using MediatR;

namespace MeldaRo.Application.Features.Integrations.Commands.SaveGeminiKey;

public record SaveGeminiKeyCommand(Guid UserId, string ApiKey) : IRequest;
