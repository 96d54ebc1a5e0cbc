/*
 * Tests whether an AI provider accepts a key and model, without saving anything. The provider
 * string is parsed first. The key comes from the request when it has non-whitespace content;
 * otherwise the user's stored encrypted key for that provider is decrypted. The model falls back
 * to AiModelCatalog's default for the provider. AiAnalyzerFactory supplies the analyzer that runs
 * the test, and the result's success flag and error message are copied into an AiTestResultDto.
 */
using FluentValidation.Results;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Integrations;
using MeldaRo.Application.Services.AI;
using MeldaRo.Domain.Enums;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Integrations.Commands.TestAiConnection;

public class TestAiConnectionHandler
    : IRequestHandler<TestAiConnectionCommand, AiTestResultDto>
{
    private readonly AiAnalyzerFactory _factory;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IEncryptionService _encryption;

    public TestAiConnectionHandler(
        AiAnalyzerFactory factory,
        IUnitOfWork unitOfWork,
        IEncryptionService encryption)
    {
        _factory = factory;
        _unitOfWork = unitOfWork;
        _encryption = encryption;
    }

    public async Task<AiTestResultDto> Handle(
        TestAiConnectionCommand request,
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

        // 2. Determine API key: use provided or fetch saved
        string apiKeyPlain;
        if (!string.IsNullOrWhiteSpace(request.ApiKey))
        {
            // A key of "  abc  " is sent as "abc"; a whitespace-only key skips this branch and
            // uses the stored key instead.
            apiKeyPlain = request.ApiKey.Trim();
        }
        else
        {
            var integration = await _unitOfWork.Integrations
                .GetByUserIdAsync(request.UserId, cancellationToken);

            // Any provider other than OpenAI or Claude reads the Gemini key field.
            var encryptedKey = provider switch
            {
                AiProvider.OpenAI => integration?.OpenAiApiKeyEnc,
                AiProvider.Claude => integration?.ClaudeApiKeyEnc,
                _ => integration?.GeminiApiKeyEnc
            };

            if (encryptedKey is null)
            {
                throw new ValidationException(new[]
                {
                    new ValidationFailure("ApiKey", $"No stored API key found for provider '{provider}'. Please provide an API key.")
                });
            }

            // The saved key is decrypted only on this path; a key given in the request is neither
            // encrypted nor stored by this handler.
            apiKeyPlain = _encryption.Decrypt(encryptedKey);
        }

        // 3. Determine model: use provided or default
        var modelId = !string.IsNullOrWhiteSpace(request.ModelId)
            ? request.ModelId
            : AiModelCatalog.GetDefaultModel(provider);

        // 4. Resolve analyzer and test connection
        var analyzer = _factory.Resolve(provider);
        // Receives the plaintext key, so decryption has to happen before this call.
        var result = await analyzer.TestConnectionAsync(apiKeyPlain, modelId, cancellationToken);

        // 5. Map and return
        return new AiTestResultDto(result.Success, result.ErrorMessage);
    }
}
