/*
 * Moves markers in a template's stored documents from one field key to another, and rebinds the
 * field links to match. It first checks both keys, ownership, and that each key names an existing
 * field, then pushes an undo snapshot. Next it rewrites each eligible file on disk and swaps the
 * old field's links for new ones, but only for files that were actually rewritten. The target
 * field is unarchived if any file changed. The old field is archived once nothing references it
 * and it is not a candidate.
 */
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.Templates;
using MeldaRo.Domain.Exceptions;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Templates.Commands.RelinkMarker;

public class RelinkMarkerHandler : IRequestHandler<RelinkMarkerCommand, RelinkMarkerResult>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMarkerRewriter _markerRewriter;
    private readonly IWebRootPathProvider _webRootProvider;
    private readonly IPreviewHistoryStore _history;
    private readonly ITemplateSnapshotService _snapshots;

    public RelinkMarkerHandler(
        IUnitOfWork unitOfWork,
        IMarkerRewriter markerRewriter,
        IWebRootPathProvider webRootProvider,
        IPreviewHistoryStore history,
        ITemplateSnapshotService snapshots)
    {
        _unitOfWork = unitOfWork;
        _markerRewriter = markerRewriter;
        _webRootProvider = webRootProvider;
        _history = history;
        _snapshots = snapshots;
    }

    public async Task<RelinkMarkerResult> Handle(RelinkMarkerCommand request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.OldKey) || string.IsNullOrWhiteSpace(request.NewKey))
            throw new DomainException("Cần truyền cả oldKey và newKey.");

        // An exact match means there is nothing to do. Keys that differ only in case pass this
        // check, then resolve to the same field below and return at the id comparison.
        if (string.Equals(request.OldKey, request.NewKey, StringComparison.Ordinal))
            return new RelinkMarkerResult(false, request.OldKey);

        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken)
                       ?? throw new NotFoundException(nameof(Domain.Entities.TemplatePackage), request.TemplateId);

        if (template.UserId != request.UserId)
            throw new NotFoundException(nameof(Domain.Entities.TemplatePackage), request.TemplateId);

        // Lookups ignore case, so "Name" and "name" hit the same field. If keys are duplicated,
        // First below takes the earliest match.
        var oldExists = template.TemplateFields.Any(f =>
            string.Equals(f.FieldKey, request.OldKey, StringComparison.OrdinalIgnoreCase));
        var newExists = template.TemplateFields.Any(f =>
            string.Equals(f.FieldKey, request.NewKey, StringComparison.OrdinalIgnoreCase));

        if (!oldExists)
            throw new DomainException($"Field '{request.OldKey}' không tồn tại trong template.");
        if (!newExists)
            throw new DomainException($"Field '{request.NewKey}' không tồn tại trong template.");

        var oldField = template.TemplateFields.First(f =>
            string.Equals(f.FieldKey, request.OldKey, StringComparison.OrdinalIgnoreCase));
        var newField = template.TemplateFields.First(f =>
            string.Equals(f.FieldKey, request.NewKey, StringComparison.OrdinalIgnoreCase));

        if (oldField.Id == newField.Id)
            return new RelinkMarkerResult(false, oldField.FieldKey);

        // Capture snapshot BEFORE rewrites so the change can be undone.
        var snapshot = await _snapshots.CaptureAsync(template, cancellationToken);
        _history.PushUndo(request.TemplateId, snapshot);

        var webRoot = _webRootProvider.WebRootPath;
        // A supplied FileId limits the rewrite to that one file. Otherwise every active file with
        // a stored reference is tried.
        var touchedFiles = template.TemplateFiles
            .Where(f => f.IsActive && !string.IsNullOrEmpty(f.ServerFileRef))
            .Where(f => request.FileId is null || f.Id == request.FileId.Value);

        var rewroteFileIds = new HashSet<Guid>();
        foreach (var file in touchedFiles)
        {
            try
            {
                // Leading slashes are trimmed so Path.Combine does not treat the reference as
                // rooted and drop webRoot. For example, "/uploads/a.docx" becomes
                // webRoot/uploads/a.docx.
                var fullPath = Path.GetFullPath(Path.Combine(webRoot, file.ServerFileRef!.TrimStart('/', '\\')));
                // A file missing on disk never enters rewroteFileIds, so its field links are left
                // untouched.
                if (!File.Exists(fullPath)) continue;

                _markerRewriter.RenameMarkerKey(fullPath, request.OldKey, request.NewKey);
                rewroteFileIds.Add(file.Id);
            }
            catch
            {
                // Per-file best-effort: skip and continue. We do not abort the
                // whole command because partial success is more useful than
                // aborting after a few files have already been rewritten.
            }
        }

        // Each rewritten file loses its link to the old field. It gains a link to the new field
        // only if the loaded FileFields lack one, which prevents duplicate mappings.
        foreach (var fileId in rewroteFileIds)
        {
            await _unitOfWork.Templates.RemoveFileFieldByFieldAsync(fileId, oldField.Id, cancellationToken);

            var fileEntity = template.TemplateFiles.First(f => f.Id == fileId);
            var alreadyMapped = fileEntity.FileFields.Any(ff => ff.TemplateFieldId == newField.Id);
            if (!alreadyMapped)
            {
                await _unitOfWork.Templates.AddFileFieldAsync(new Domain.Entities.TemplateFileField
                {
                    TemplateFileId = fileId,
                    TemplateFieldId = newField.Id
                }, cancellationToken);
            }
        }

        // Unarchive the relinked target once at least one file points to it.
        if (rewroteFileIds.Count > 0)
        {
            newField.IsArchived = false;
        }

        // This save comes before the repository count below, which is taken after the link changes
        // have been written.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        var remainingRefs = await _unitOfWork.Templates.CountFileFieldsByFieldAsync(oldField.Id, cancellationToken);
        var oldFieldArchived = false;
        // For example, if FileId limited the rewrite and another file still links the old field,
        // remainingRefs is 1 and the old field stays active.
        if (remainingRefs == 0 && !oldField.IsCandidate)
        {
            // The old field had no remaining bindings AND wasn't a candidate;
            // archive it.
            oldField.IsArchived = true;
            oldFieldArchived = true;
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

        // Reports the old field's stored key, whose casing can differ from request.OldKey.
        return new RelinkMarkerResult(oldFieldArchived, oldField.FieldKey);
    }
}
