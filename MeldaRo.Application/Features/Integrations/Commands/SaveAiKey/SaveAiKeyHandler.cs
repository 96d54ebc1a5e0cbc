using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Enums;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Integrations.Commands.SaveAiKey;

/// <summary>
/// Resolves the provider enum, validates the provider, encrypts the
/// plain-text key, and upserts the corresponding column on UserIntegration.
/// This handler only returns Task, so the raw key is never echoed back.
/// </summary>
public class SaveAiKeyHandler : IRequestHandler<SaveAiKeyCommand>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IEncryptionService _encryption;

    public SaveAiKeyHandler(IUnitOfWork unitOfWork, IEncryptionService encryption)
    {
        _unitOfWork = unitOfWork;
        _encryption = encryption;
    }

    /// <summary>
    /// Provider is parsed before the key is checked, so a request with both fields bad reports only
    /// the provider error. A null provider also fails TryParse and gets the same error.
    /// </summary>
    public async Task Handle(SaveAiKeyCommand request, CancellationToken cancellationToken)
    {
        // 1. Resolve provider enum — empty/invalid throws ValidationException
        if (!Enum.TryParse<AiProvider>(request.Provider, ignoreCase: true, out var provider) || !Enum.IsDefined(provider))
            throw new ValidationException([
                new FluentValidation.Results.ValidationFailure(
                    nameof(request.Provider),
                    $"Invalid AI provider '{request.Provider}'. Valid values: Gemini, OpenAI, Claude.")
            ]);

        // 2. Validate raw key is not empty before encrypting
        if (string.IsNullOrWhiteSpace(request.ApiKey))
            throw new ValidationException([
                new FluentValidation.Results.ValidationFailure(
                    nameof(request.ApiKey), "API key must not be empty.")
            ]);

        // 3. Encrypt plain-text key
        var encryptedKey = _encryption.Encrypt(request.ApiKey.Trim());

        // 4. Load or create UserIntegration row, assign correct column, upsert
        var integration = await _unitOfWork.Integrations.GetByUserIdAsync(request.UserId, cancellationToken);

        // A new row gets only UserId and the one key set here. Keys for other providers keep their
        // defaults until saved separately.
        if (integration is null)
        {
            integration = new UserIntegration { UserId = request.UserId };
            SetKey(integration, provider, encryptedKey);
            await _unitOfWork.Integrations.UpsertAsync(integration, cancellationToken);
        }
        else
        {
            SetKey(integration, provider, encryptedKey);
            await _unitOfWork.Integrations.UpsertAsync(integration, cancellationToken);
        }

        // Runs once for either branch, after the single UpsertAsync.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Writes only the column for the given provider. Keys already stored for other providers are
    /// left as they are.
    /// </summary>
    private static void SetKey(UserIntegration integration, AiProvider provider, string encryptedKey)
    {
        switch (provider)
        {
            case AiProvider.Gemini:
                integration.GeminiApiKeyEnc = encryptedKey;
                break;
            case AiProvider.OpenAI:
                integration.OpenAiApiKeyEnc = encryptedKey;
                break;
            case AiProvider.Claude:
                integration.ClaudeApiKeyEnc = encryptedKey;
                break;
        }
    }
}
