using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Integrations.Commands.DeleteGeminiKey;

/// <summary>
/// Loads the UserIntegration row; throws NotFoundException if it does not exist.
/// Sets GeminiApiKeyEnc to null, persists via UpsertAsync, and saves changes.
/// </summary>
public class DeleteGeminiKeyHandler : IRequestHandler<DeleteGeminiKeyCommand>
{
    private readonly IUnitOfWork _unitOfWork;

    public DeleteGeminiKeyHandler(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    public async Task Handle(DeleteGeminiKeyCommand request, CancellationToken cancellationToken)
    {
        // A user with no integration row gets NotFoundException; no empty row is created.
        var integration = await _unitOfWork.Integrations.GetByUserIdAsync(request.UserId, cancellationToken)
            ?? throw new NotFoundException("UserIntegration", request.UserId);

        // Only the Gemini column changes. PreferredAiProvider and PreferredAiModel are left as
        // they are, unlike DeleteAiKeyHandler.
        integration.GeminiApiKeyEnc = null;

        await _unitOfWork.Integrations.UpsertAsync(integration, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
