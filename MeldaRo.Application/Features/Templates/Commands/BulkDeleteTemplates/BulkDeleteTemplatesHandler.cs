/*
 * Deletes a batch of templates in one pass. All documents are loaded once and shared by every
 * queued deletion, a single save commits them, and preview history is cleared afterwards for each
 * deleted id.
 */
using MediatR;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.Features.Templates.Commands.DeleteTemplate;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Templates.Commands.BulkDeleteTemplates;

/// <summary>
/// Deletes each listed template the caller owns as DeleteTemplateHandler deletes one, in one save;
/// missing and foreign ids are skipped.
/// </summary>
public class BulkDeleteTemplatesHandler : IRequestHandler<BulkDeleteTemplatesCommand, int>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IPreviewHistoryStore _history;

    public BulkDeleteTemplatesHandler(IUnitOfWork unitOfWork, IPreviewHistoryStore history)
    {
        _unitOfWork = unitOfWork;
        _history = history;
    }

    public async Task<int> Handle(BulkDeleteTemplatesCommand request, CancellationToken cancellationToken)
    {
        var allDocuments = await _unitOfWork.Documents.GetAllAsync(cancellationToken);
        var deleted = new List<Guid>();
        // Distinct keeps a repeated id from being queued or counted twice.
        foreach (var id in request.Ids.Distinct())
        {
            var template = await _unitOfWork.Templates.GetByIdAsync(id, cancellationToken);
            if (template is null || template.UserId != request.UserId)
                continue;
            await TemplateDeletionHelper.QueueDeleteAsync(_unitOfWork, template, allDocuments, cancellationToken);
            deleted.Add(id);
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);
        // History is cleared only after the save returns, so a failed save leaves undo history in
        // place for every template.
        foreach (var id in deleted)
            _history.Clear(id);
        // An empty or entirely foreign list still saves and returns 0.
        return deleted.Count;
    }
}
