using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Domain.Enums;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Integrations.Commands.DeleteAiKey;

/// <summary>
/// Resolves the provider, validates it exists, and clears the matching
/// API key column. Throws NotFoundException if the integration row does not exist.
/// </summary>
public class DeleteAiKeyHandler : IRequestHandler<DeleteAiKeyCommand>
{
    private readonly IUnitOfWork _unitOfWork;

    public DeleteAiKeyHandler(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Provider is checked before the row is loaded. An invalid provider therefore gives a
    /// validation error even for a user with no integration row. Deleting a key that is already
    /// null still succeeds when the row exists.
    /// </summary>
    public async Task Handle(DeleteAiKeyCommand request, CancellationToken cancellationToken)
    {
        // 1. Resolve provider enum
        if (!Enum.TryParse<AiProvider>(request.Provider, ignoreCase: true, out var provider) || !Enum.IsDefined(provider))
            throw new Common.Exceptions.ValidationException([
                new FluentValidation.Results.ValidationFailure(
                    nameof(request.Provider),
                    $"Invalid AI provider '{request.Provider}'. Valid values: Gemini, OpenAI, Claude.")
            ]);

        // 2. Load integration row
        var integration = await _unitOfWork.Integrations.GetByUserIdAsync(request.UserId, cancellationToken)
            ?? throw new NotFoundException("UserIntegration", request.UserId);

        // 3. Null the matching column
        switch (provider)
        {
            case AiProvider.Gemini:   integration.GeminiApiKeyEnc  = null; break;
            case AiProvider.OpenAI:   integration.OpenAiApiKeyEnc  = null; break;
            case AiProvider.Claude:   integration.ClaudeApiKeyEnc  = null; break;
        }

        // 4. Clear PreferredAiProvider / PreferredAiModel if they reference the deleted provider
        if (integration.PreferredAiProvider is not null
            && string.Equals(integration.PreferredAiProvider, provider.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            // Stored preference is matched to the enum name ignoring case, so "openai" matches
            // OpenAI. The model is cleared along with the provider so no model is left pointing at
            // a removed provider.
            integration.PreferredAiProvider = null;
            integration.PreferredAiModel    = null;
        }

        // Key removal and preference reset are saved together.
        await _unitOfWork.Integrations.UpsertAsync(integration, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
