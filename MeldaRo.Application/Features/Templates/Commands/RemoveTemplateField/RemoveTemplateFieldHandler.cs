using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Templates;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Templates.Commands.RemoveTemplateField;

/// <summary>
/// Removes a single <see cref="Domain.Entities.TemplateField"/> and its dependents.
///
/// <para>
/// FK ordering — <c>FileFields</c> first, then <c>DocumentFieldValues</c>, then the
/// field itself, because a <c>TemplateField</c> row cannot be deleted while
/// <c>FileFields</c> still reference it. All of it is committed by the same
/// <c>SaveChangesAsync</c> call.
/// </para>
///
/// <para>
/// Optional cleanup behaviour (driven by <see cref="RemoveTemplateFieldCommand"/>):
/// <list type="bullet">
///   <item><description><c>RemoveMarkers=true</c> — before the DB delete, walk the
///   package's active files on disk and strip every <c>{FieldKey}</c>
///   occurrence via <c>IMarkerRewriter.RemoveMarker</c>.</description></item>
///   <item><description><c>RemoveRepeaterTable=true</c> — passed on to the rewriter
///   so a repeater's enclosing table is dropped as well.</description></item>
/// </list>
/// </para>
/// </summary>
public class RemoveTemplateFieldHandler : IRequestHandler<RemoveTemplateFieldCommand>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMarkerRewriter _markerRewriter;
    private readonly IWebRootPathProvider _webRootProvider;

    public RemoveTemplateFieldHandler(
        IUnitOfWork unitOfWork,
        IMarkerRewriter markerRewriter,
        IWebRootPathProvider webRootProvider)
    {
        _unitOfWork = unitOfWork;
        _markerRewriter = markerRewriter;
        _webRootProvider = webRootProvider;
    }

    public async Task Handle(RemoveTemplateFieldCommand request, CancellationToken cancellationToken)
    {
        var package = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplatePackageId, cancellationToken);
        // A package owned by another user is reported as not found, the same as a missing one.
        if (package is null || package.UserId != request.UserId)
            throw new NotFoundException("TemplatePackage", request.TemplatePackageId);

        // The field must belong to this package; an id from another package also gives not found.
        var field = package.TemplateFields.FirstOrDefault(f => f.Id == request.FieldId)
            ?? throw new NotFoundException("TemplateField", request.FieldId);

        // ── 1. Marker cleanup BEFORE DB delete ────────────────────────────────
        if (request.RemoveMarkers && !string.IsNullOrWhiteSpace(field.FieldKey))
        {
            var webRoot = _webRootProvider.WebRootPath;

            // Only active files with a stored reference are rewritten; inactive files keep their
            // markers.
            foreach (var f in package.TemplateFiles.Where(f => f.IsActive && !string.IsNullOrEmpty(f.ServerFileRef)))
            {
                try
                {
                    // Leading slashes are trimmed because Path.Combine discards the web root when
                    // the second part is rooted, e.g. "/t/a.docx" would otherwise resolve to the
                    // drive root.
                    var fullPath = Path.GetFullPath(Path.Combine(webRoot, f.ServerFileRef!.TrimStart('/', '\\')));
                    // A file missing on disk is skipped silently and does not stop the database
                    // delete.
                    if (!File.Exists(fullPath)) continue;

                    _markerRewriter.RemoveMarker(fullPath, field.FieldKey, request.RemoveRepeaterTable);
                }
                catch
                {
                    // Best-effort: one file failing to rewrite shouldn't tank the
                    // whole delete. Swallowed here so the user still gets a
                    // successful removal of the DB rows.
                }
            }
        }

        // ── 2. DB delete — FK-safe order ──────────────────────────────────────
        await _unitOfWork.Templates.RemoveFileFieldsByFieldIdAsync(field.Id, cancellationToken);
        await _unitOfWork.Documents.RemoveFieldValuesByTemplateFieldIdAsync(field.Id, cancellationToken);

        // ── 3. Delete the TemplateField ───────────────────────────────────────
        await _unitOfWork.Templates.RemoveFieldAsync(field, cancellationToken);

        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
