/*
 * Encrypts a user's Gemini API key and stores it on their integration record, creating the record
 * when the user has none. The record lookup happens first, and the key is encrypted through
 * IEncryptionService before either branch runs. Both branches end in UpsertAsync, and a single
 * SaveChangesAsync call follows them.
 */
using MediatR;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Integrations.Commands.SaveGeminiKey;

public class SaveGeminiKeyHandler : IRequestHandler<SaveGeminiKeyCommand>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IEncryptionService _encryption;

    public SaveGeminiKeyHandler(IUnitOfWork unitOfWork, IEncryptionService encryption)
    {
        _unitOfWork = unitOfWork;
        _encryption = encryption;
    }

    public async Task Handle(
        SaveGeminiKeyCommand request,
        CancellationToken cancellationToken)
    {
        var existing = await _unitOfWork.Integrations
            .GetByUserIdAsync(request.UserId, cancellationToken);

        var encrypted = _encryption.Encrypt(request.ApiKey);

        if (existing is not null)
        {
            // Only the Gemini key field is replaced; the other keys and preferences already on the
            // row stay as they were.
            existing.GeminiApiKeyEnc = encrypted;
            await _unitOfWork.Integrations.UpsertAsync(existing, cancellationToken);
        }
        else
        {
            var integration = new UserIntegration
            {
                UserId = request.UserId,
                GeminiApiKeyEnc = encrypted
            };
            await _unitOfWork.Integrations.UpsertAsync(integration, cancellationToken);
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
