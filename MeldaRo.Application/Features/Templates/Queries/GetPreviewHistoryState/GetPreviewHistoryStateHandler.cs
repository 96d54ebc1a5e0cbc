/*
 * Reports whether undo and redo are available for a template's preview, after confirming that the
 * template exists and belongs to the requesting user.
 */
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Templates.Queries.GetPreviewHistoryState;

public class GetPreviewHistoryStateHandler : IRequestHandler<GetPreviewHistoryStateQuery, PreviewHistoryStateDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IPreviewHistoryStore _history;

    public GetPreviewHistoryStateHandler(
        IUnitOfWork unitOfWork,
        IPreviewHistoryStore history)
    {
        _unitOfWork = unitOfWork;
        _history = history;
    }

    public async Task<PreviewHistoryStateDto> Handle(GetPreviewHistoryStateQuery request, CancellationToken cancellationToken)
    {
        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken)
            ?? throw new NotFoundException("TemplatePackage", request.TemplateId);

        // A package owned by someone else gets the same not-found error as a missing one.
        if (template.UserId != request.UserId)
            throw new NotFoundException("TemplatePackage", request.TemplateId);

        // The history store is looked up by template id alone, so the ownership check above is
        // what keeps a user from reading the state of another user's template.
        var (canUndo, canRedo) = _history.GetState(request.TemplateId);
        return new PreviewHistoryStateDto(canUndo, canRedo);
    }
}
