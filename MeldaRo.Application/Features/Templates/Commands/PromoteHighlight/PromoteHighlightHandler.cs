/*
 * Turns a highlighted span in a stored template document into a mapped field for the requesting
 * user. The handler loads the package with its fields and checks ownership. It then checks that
 * the file belongs to the package and is active. It settles the field key either from an existing
 * field or by normalising the requested key. After confirming the document is on disk, it pushes
 * an undo snapshot, rewrites the document through a temp file, then reuses or creates the field
 * and links it to the file before a final save.
 */
using AutoMapper;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Application.Templates;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Enums;
using MeldaRo.Domain.Exceptions;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;
using System.Text.RegularExpressions;

namespace MeldaRo.Application.Features.Templates.Commands.PromoteHighlight;

/// <summary>
/// Promotes a yellow-highlighted region into a mapped field. Takes a pre-edit snapshot
/// first (so the operation is undoable), atomically rewrites the document with the
/// marker inserted, and creates — or reactivates — the TemplateField row.
/// </summary>
public class PromoteHighlightHandler : IRequestHandler<PromoteHighlightCommand, TemplateFieldDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;
    private readonly IWebRootPathProvider _webRootProvider;
    private readonly IMarkerRewriter _rewriter;
    private readonly IPreviewHistoryStore _history;
    private readonly ITemplateSnapshotService _snapshots;

    public PromoteHighlightHandler(
        IUnitOfWork unitOfWork,
        IMapper mapper,
        IWebRootPathProvider webRootProvider,
        IMarkerRewriter rewriter,
        IPreviewHistoryStore history,
        ITemplateSnapshotService snapshots)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
        _webRootProvider = webRootProvider;
        _rewriter = rewriter;
        _history = history;
        _snapshots = snapshots;
    }

    public async Task<TemplateFieldDto> Handle(PromoteHighlightCommand request, CancellationToken cancellationToken)
    {
        // Fields are loaded with the package because both the existing-field lookup and the
        // SortOrder of a new field read template.TemplateFields.
        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.TemplatePackage), request.TemplateId);

        // A package owned by someone else raises the same NotFoundException as a missing one, so
        // the response does not reveal that it exists.
        if (template.UserId != request.UserId)
        {
            throw new NotFoundException(nameof(Domain.Entities.TemplatePackage), request.TemplateId);
        }

        var templateFile = await _unitOfWork.Templates.GetFileAsync(request.FileId, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.TemplateFile), request.FileId);

        // A file from another package, or an inactive one, is treated as missing.
        if (templateFile.TemplatePackageId != request.TemplateId || !templateFile.IsActive)
        {
            throw new NotFoundException(nameof(Domain.Entities.TemplateFile), request.FileId);
        }

        if (string.IsNullOrWhiteSpace(templateFile.ServerFileRef))
        {
            throw new DomainException("Template file has no backing storage reference.");
        }

        // Resolve the target field's existing key up front when promoting onto an
        // existing field, so name validation and reuse applies uniformly below.
        Domain.Entities.TemplateField? preResolvedField = null;
        string normalizedKey;

        if (request.ExistingFieldId is { } existingFieldId)
        {
            // The existing field must belong to this package; its stored key is used as is and
            // does not go through the name check below.
            preResolvedField = template.TemplateFields.FirstOrDefault(f => f.Id == existingFieldId);
            if (preResolvedField is null)
            {
                throw new NotFoundException(nameof(Domain.Entities.TemplateField), existingFieldId);
            }
            normalizedKey = preResolvedField.FieldKey;
        }
        else
        {
            // Field names may contain only lowercase letters, numbers and underscore.
            // Normalise to lowercase and reject anything else.
            normalizedKey = (request.FieldKey ?? string.Empty).Trim().ToLowerInvariant();
            // Example: " Client_Name " becomes "client_name" and passes, while "1st" or
            // "first-name" is rejected.
            if (string.IsNullOrEmpty(normalizedKey) || !Regex.IsMatch(normalizedKey, @"^[a-z_][a-z0-9_]*$"))
            {
                throw new DomainException("Field key must start with a letter or underscore and contain only lowercase letters, digits, and underscores.");
            }
        }

        // The backing document must exist on disk.
        // Checked before mutating history.
        var physicalPath = Path.Combine(_webRootProvider.WebRootPath, templateFile.ServerFileRef.TrimStart('/'));
        if (!File.Exists(physicalPath))
        {
            throw new NotFoundException(nameof(Domain.Entities.TemplateFile), request.FileId);
        }

        // The snapshot is taken before the rewrite, so undo restores the document as it was before
        // the marker went in.
        var before = await _snapshots.CaptureAsync(template, cancellationToken);
        _history.PushUndo(request.TemplateId, before);

        // Write the marker into a sibling temp file, then move it over the original.
        // An interrupted or failing rewrite can never leave the stored document
        // half-written.
        var tempPath = $"{physicalPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var inStream = new FileStream(physicalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            await using (var outStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                _rewriter.InsertMarker(
                    inStream,
                    outStream,
                    request.ParagraphIndex,
                    request.CharOffset,
                    request.Length,
                    normalizedKey,
                    request.SelectedText);
            }
            // The move runs only after both streams are disposed, so the output is flushed and
            // neither handle still holds the files.
            File.Move(tempPath, physicalPath, overwrite: true);
        }
        catch
        {
            if (File.Exists(tempPath))
            {
                // Cleanup errors are swallowed so that the rethrow reports the original failure
                // rather than the delete failure.
                try { File.Delete(tempPath); } catch { }
            }
            throw;
        }

        // Resurface an archived field with the same key rather than a duplicate.
        TemplateField field;
        // A field chosen by id is un-archived and reused with its existing label, type and group;
        // the request's label and group are not applied to it.
        if (preResolvedField is not null)
        {
            preResolvedField.IsArchived = false;
            field = preResolvedField;
        }
        else
        {
            // The match ignores case, so a stored key that differs only in case is reused instead
            // of creating a second field.
            var existingField = template.TemplateFields
                .FirstOrDefault(f => string.Equals(f.FieldKey, normalizedKey, StringComparison.OrdinalIgnoreCase));

            if (existingField is not null)
            {
                existingField.IsArchived = false;
                field = existingField;
            }
            else
            {
                // SortOrder appends after the current fields: with three fields on the package,
                // the new one gets 3. A blank label falls back to the key.
                field = new TemplateField
                {
                    TemplatePackageId = template.Id,
                    FieldKey = normalizedKey,
                    DefaultLabel = string.IsNullOrWhiteSpace(request.Label) ? normalizedKey : request.Label,
                    FieldType = request.FieldType,
                    IsRequired = false,
                    SortOrder = template.TemplateFields.Count,
                    GroupName = string.IsNullOrWhiteSpace(request.GroupName) ? null : request.GroupName.Trim()
                };

                await _unitOfWork.Templates.AddFieldAsync(field, cancellationToken);
                // Saving here persists the new field before its Id is used for the file link
                // below.
                await _unitOfWork.SaveChangesAsync(cancellationToken);
            }
        }

        // Skipping an existing link keeps a single TemplateFileField per field and file when the
        // same field is promoted twice in one document.
        var alreadyLinked = templateFile.FileFields.Any(ff => ff.TemplateFieldId == field.Id);
        if (!alreadyLinked)
        {
            await _unitOfWork.Templates.AddFileFieldAsync(
                new TemplateFileField { TemplateFileId = templateFile.Id, TemplateFieldId = field.Id },
                cancellationToken);
        }

        // This save also persists the IsArchived change on a reused field, which has no earlier
        // save of its own.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return _mapper.Map<TemplateFieldDto>(field);
    }
}
