/*
 * Replaces a selected text span inside one stored template file on disk. First it checks
 * ownership, that the file is active and belongs to the template, and that it exists on disk. It
 * then snapshots the template and pushes the snapshot onto the undo history before touching the
 * file. The marker rewriter reads the original and writes a temporary copy, which then replaces
 * the original; on any failure the temporary file is removed and the error rethrown.
 */
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.Templates;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Exceptions;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Templates.Commands.EditTemplateText;

public class EditTemplateTextHandler : IRequestHandler<EditTemplateTextCommand>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IWebRootPathProvider _webRootProvider;
    private readonly IMarkerRewriter _rewriter;
    private readonly IPreviewHistoryStore _history;
    private readonly ITemplateSnapshotService _snapshots;

    public EditTemplateTextHandler(
        IUnitOfWork unitOfWork,
        IWebRootPathProvider webRootProvider,
        IMarkerRewriter rewriter,
        IPreviewHistoryStore history,
        ITemplateSnapshotService snapshots)
    {
        _unitOfWork = unitOfWork;
        _webRootProvider = webRootProvider;
        _rewriter = rewriter;
        _history = history;
        _snapshots = snapshots;
    }

    public async Task Handle(EditTemplateTextCommand request, CancellationToken cancellationToken)
    {
        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken)
            ?? throw new NotFoundException(nameof(TemplatePackage), request.TemplateId);

        if (template.UserId != request.UserId)
            throw new NotFoundException(nameof(TemplatePackage), request.TemplateId);

        var templateFile = await _unitOfWork.Templates.GetFileAsync(request.FileId, cancellationToken)
            ?? throw new NotFoundException(nameof(TemplateFile), request.FileId);

        // The file is loaded by its own id, not through the template, so its TemplatePackageId
        // must be checked against the request. An inactive file is also reported as not found.
        if (templateFile.TemplatePackageId != request.TemplateId || !templateFile.IsActive)
            throw new NotFoundException(nameof(TemplateFile), request.FileId);

        if (string.IsNullOrWhiteSpace(templateFile.ServerFileRef))
            throw new DomainException("Template file has no backing storage reference.");

        var physicalPath = Path.Combine(
            _webRootProvider.WebRootPath,
            templateFile.ServerFileRef.TrimStart('/'));

        if (!File.Exists(physicalPath))
            throw new NotFoundException(nameof(TemplateFile), request.FileId);

        // The snapshot is taken before the rewrite, so the undo entry holds the state from before
        // the edit.
        var snapshot = await _snapshots.CaptureAsync(template, cancellationToken);
        _history.PushUndo(request.TemplateId, snapshot);

        // The temp file sits beside the original with a random 32-hex-digit suffix, such as
        // a.docx.<guid>.tmp. This keeps the move within one directory, and two edits at once never
        // share a temp name.
        var tempPath = $"{physicalPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var inStream = new FileStream(
                physicalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            await using (var outStream = new FileStream(
                tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                _rewriter.ReplaceText(
                    inStream, outStream,
                    request.ParagraphIndex, request.CharOffset, request.Length,
                    request.SelectedText, request.NewText);
            }

            // Both streams are disposed by this point, so the temp file is closed before it
            // overwrites the original. If the rewrite throws, the original file stays untouched.
            File.Move(tempPath, physicalPath, overwrite: true);
        }
        catch
        {
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); } catch { /* best-effort */ }
            }
            throw;
        }
    }
}
