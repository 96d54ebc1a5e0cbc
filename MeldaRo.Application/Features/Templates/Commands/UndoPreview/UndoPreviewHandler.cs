/*
 * Undoes one preview edit of a template. It loads the owner's template with its files and fields,
 * captures the current state, pops the previous snapshot from the history store and restores it
 * onto the template. The store's undo and redo flags are read after the pop and returned to the
 * client.
 */
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Templates.Commands.UndoPreview;

public class UndoPreviewHandler : IRequestHandler<UndoPreviewCommand, PreviewHistoryStateDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IPreviewHistoryStore _history;
    private readonly ITemplateSnapshotService _snapshots;

    public UndoPreviewHandler(
        IUnitOfWork unitOfWork,
        IPreviewHistoryStore history,
        ITemplateSnapshotService snapshots)
    {
        _unitOfWork = unitOfWork;
        _history = history;
        _snapshots = snapshots;
    }

    public async Task<PreviewHistoryStateDto> Handle(UndoPreviewCommand request, CancellationToken cancellationToken)
    {
        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken)
                       ?? throw new NotFoundException(nameof(Domain.Entities.TemplatePackage), request.TemplateId);

        // A template of another user is reported as not found, exactly like a missing one.
        if (template.UserId != request.UserId)
            throw new NotFoundException(nameof(Domain.Entities.TemplatePackage), request.TemplateId);

        // The current state is captured first and passed to PopUndo, which puts it on the redo
        // stack.
        var current = await _snapshots.CaptureAsync(template, cancellationToken);
        var target = _history.PopUndo(request.TemplateId, current);
        // An empty undo stack yields null. Nothing is restored, but the flags are still returned.
        if (target is not null)
            await _snapshots.RestoreAsync(template, target, cancellationToken);

        // These are read after PopUndo, so the flags describe the stacks as they stand after this
        // step.
        var (canUndo, canRedo) = _history.GetState(request.TemplateId);
        return new PreviewHistoryStateDto(canUndo, canRedo);
    }
}
