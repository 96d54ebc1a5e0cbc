/*
 * Validates and stores a user's preferred AI provider and model. The provider string is parsed
 * into AiProvider, the model is checked against AiModelCatalog for that provider, and then the
 * user's integration record is loaded. A save goes ahead only if that record holds an encrypted
 * key for the chosen provider. Each failed check throws a ValidationException naming the offending
 * field. The two input checks run before the repository is queried, so bad input is rejected
 * without a lookup.
 */
using FluentValidation.Results;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Services.AI;
using MeldaRo.Domain.Enums;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Integrations.Commands.SaveAiPreference;

public class SaveAiPreferenceHandler : IRequestHandler<SaveAiPreferenceCommand>
{
    private readonly IUnitOfWork _unitOfWork;

    public SaveAiPreferenceHandler(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    public async Task Handle(
        SaveAiPreferenceCommand request,
        CancellationToken cancellationToken)
    {
        // 1. Parse provider
        if (!Enum.TryParse<AiProvider>(request.Provider, ignoreCase: true, out var provider))
        {
            throw new ValidationException(new[]
            {
                new ValidationFailure("Provider", $"Invalid AI provider '{request.Provider}'. Valid values: Gemini, OpenAI, Claude.")
            });
        }

        // 2. Validate model belongs to provider
        if (!AiModelCatalog.IsValidModel(provider, request.ModelId))
        {
            // Runs only after a successful parse, because IsValidModel takes the enum value, not
            // the raw string.
            throw new ValidationException(new[]
            {
                new ValidationFailure("ModelId", $"Model '{request.ModelId}' is not valid for provider '{provider}'.")
            });
        }

        // 3. Check user has an API key for this provider
        var integration = await _unitOfWork.Integrations
            .GetByUserIdAsync(request.UserId, cancellationToken);

        // The null-conditional access makes a missing integration row count as having no key, so a
        // user with no row fails the check below.
        var hasKey = provider switch
        {
            AiProvider.Gemini => integration?.GeminiApiKeyEnc is not null,
            AiProvider.OpenAI => integration?.OpenAiApiKeyEnc is not null,
            AiProvider.Claude => integration?.ClaudeApiKeyEnc is not null,
            _ => false
        };

        if (!hasKey)
        {
            throw new ValidationException(new[]
            {
                new ValidationFailure("Provider", $"No API key found for provider '{provider}'. Please save an API key first.")
            });
        }

        // 4. Update preference fields
        if (integration is not null)
        {
            // Storing provider.ToString() normalizes casing: a request with "openai" parses
            // case-insensitively and is saved as "OpenAI".
            integration.PreferredAiProvider = provider.ToString();
            integration.PreferredAiModel = request.ModelId;
            await _unitOfWork.Integrations.UpsertAsync(integration, cancellationToken);
        }
        else
        {
            // Create a new integration row with just the preference fields
            var newIntegration = new Domain.Entities.UserIntegration
            {
                UserId = request.UserId,
                PreferredAiProvider = provider.ToString(),
                PreferredAiModel = request.ModelId
            };
            await _unitOfWork.Integrations.UpsertAsync(newIntegration, cancellationToken);
        }

        // Both preference fields are set before this single save call.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
