using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.Templates;
using MeldaRo.Domain.Exceptions;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Templates.Commands.ApplyFormatting;

/// <summary>
/// Applies inline formatting to a text range inside a .docx template file, rewriting the run
/// structure of the affected paragraph through a pure OOXML XML transform (run splitting → format
/// application → no merging). Offsets are validated against the file's stored plain-text projection
/// before any rewrite; the range may lie inside one run or cover whole one-or-more runs and must NOT
/// straddle a template-builder field range (a contained-in-one-field range is allowed).
///
/// <para>History: the pre-state is captured via
/// <see cref="ITemplateSnapshotService.CaptureAsync(MeldaRo.Domain.Entities.TemplatePackage, CancellationToken)"/>
/// AFTER authorisation and locate resolution but BEFORE the
/// <c>.docx</c> rewrite, so a rewrite failure still leaves the history coherent with what a client
/// could observe.</para>
/// </summary>
public class ApplyFormattingHandler : IRequestHandler<ApplyFormattingCommand>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IWebRootPathProvider _webRootProvider;
    private readonly IMarkerRewriter _rewriter;
    private readonly IPreviewHistoryStore _history;
    private readonly ITemplateSnapshotService _snapshots;

    public ApplyFormattingHandler(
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

    /// <summary>
    /// Steps run in a fixed order: ownership and file checks first, then the undo snapshot, then
    /// the rewrite into a temp file. The stored file is replaced only once the rewrite has
    /// returned.
    /// </summary>
    public async Task Handle(ApplyFormattingCommand request, CancellationToken cancellationToken)
    {
        // 1. Authorisation: the template must exist and belong to the calling user. A miss on
        //    either condition surfaces as 404 so callers cannot enumerate other users' ids.
        //    GetWithFilesAndFieldsAsync supplies the files (for locate) and the fields (for the
        //    snapshot capture) in one round trip, matching the marker handlers.
        var template = await _unitOfWork.Templates
            .GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken)
            ?? throw new NotFoundException(nameof(MeldaRo.Domain.Entities.TemplatePackage), request.TemplateId);

        // Same exception and id as a missing template, so a foreign template looks exactly like
        // one that does not exist.
        if (template.UserId != request.UserId)
        {
            throw new NotFoundException(nameof(MeldaRo.Domain.Entities.TemplatePackage), request.TemplateId);
        }

        // 2. File resolution: the file must exist, be active, and belong to the template whose id
        //    came on the URI. A miss on any of those surfaces as 404 (file not found /
        //    inactive / cross-template) so callers cannot enumerate active files of other
        //    templates by guessing ids.
        var file = await _unitOfWork.Templates.GetFileAsync(request.FileId, cancellationToken)
            ?? throw new NotFoundException(nameof(MeldaRo.Domain.Entities.TemplateFile), request.FileId);

        if (file.TemplatePackageId != request.TemplateId || !file.IsActive)
        {
            throw new NotFoundException(nameof(MeldaRo.Domain.Entities.TemplateFile), request.FileId);
        }

        // Rejected before building the path: a blank ref would otherwise combine to the web root
        // itself.
        if (string.IsNullOrWhiteSpace(file.ServerFileRef))
        {
            throw new DomainException("Template file has no backing storage reference.");
        }

        // 3. Resolve the physical path. Any leading slash in the stored ref is stripped so
        //    Path.Combine doesn't treat it as an absolute path on POSIX systems.
        var physicalPath = Path.Combine(_webRootProvider.WebRootPath, file.ServerFileRef.TrimStart('/'));
        if (!File.Exists(physicalPath))
        {
            // Don't reveal the absolute path in the response — surface only the logical id.
            throw new NotFoundException(nameof(MeldaRo.Domain.Entities.TemplateFile), request.FileId);
        }

        // 4. Pre-state snapshot for the undo history. Captured AFTER authorisation and file
        //    resolution, but BEFORE any OOXML rewrite, so a rewrite failure still leaves the
        //    history coherent with what a client could observe.
        //    PushUndo is handler-local — the marker rewriter owns no history policy.
        var preState = await _snapshots.CaptureAsync(template, cancellationToken);
        // Nothing in this method pops this entry again, so it stays on the undo stack even when
        // the rewrite below throws.
        _history.PushUndo(request.TemplateId, preState);

        // 5. Atomically swap the file's bytes via a temporary sibling. File.Move(overwrite: true)
        //    is atomic on the same volume, so a concurrent reader either sees the pre-format
        //    file or the post-format file — never partial bytes. The undo snapshot of step 4
        //    restores the metadata half; this `.tmp` swap restores the bytes half.
        var tempPath = $"{physicalPath}.{Guid.NewGuid():N}.tmp";
        // The temp name is the target path plus a fresh id and ".tmp", e.g. "form.docx" becomes
        // "form.docx.{id}.tmp", so two requests for one file never write to the same temp file.
        try
        {
            // Both streams are disposed at the end of this using block, before the Move: a handle
            // still open on either file can make the replace fail.
            await using (var inStream = new FileStream(physicalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            await using (var outStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // The rewriter enforces the locate/stale-offset/straddle invariants and throws on a
                // violation; the catch below cleans up the .tmp like any other mid-formatting failure.
                _rewriter.ApplyFormatting(
                    inStream, outStream,
                    request.ParagraphIndex, request.CharOffset, request.Length, request.SelectedText,
                    request.ToggleBold, request.ToggleItalic, request.ToggleUnderline,
                    request.TextColor, request.HighlightColor);
            }

            // Reached only when the rewriter returned normally; on any throw the original file is
            // left untouched.
            File.Move(tempPath, physicalPath, overwrite: true);
        }
        catch
        {
            // Best-effort cleanup of the temp file. If clean-up fails, surface the original
            // exception — it's the more useful signal for the caller.
            if (File.Exists(tempPath))
            {
                // A failed delete is swallowed so the rethrow below still reports the rewrite's
                // exception.
                try { File.Delete(tempPath); }
                catch
                {
                }
            }
            // A bare throw keeps the original stack trace.
            throw;
        }
    }
}
