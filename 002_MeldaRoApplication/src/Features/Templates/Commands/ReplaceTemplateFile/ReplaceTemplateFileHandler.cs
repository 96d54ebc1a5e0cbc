using AutoMapper;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;
using FluentValidation.Results;
using MediatR;

namespace MeldaRo.Application.Features.Templates.Commands.ReplaceTemplateFile;

public class ReplaceTemplateFileHandler : IRequestHandler<ReplaceTemplateFileCommand, TemplateFileDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;
    private readonly IDocxParserService _docxParser;
    private readonly IWebRootPathProvider _webRootProvider;
    private readonly Application.Templates.ITemplatePreviewRenderer _previewRenderer;
    private readonly IDocFormatNormalizer _docNormalizer;

    public ReplaceTemplateFileHandler(
        IUnitOfWork unitOfWork,
        IMapper mapper,
        IDocxParserService docxParser,
        IWebRootPathProvider webRootProvider,
        Application.Templates.ITemplatePreviewRenderer previewRenderer,
        IDocFormatNormalizer docNormalizer)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
        _docxParser = docxParser;
        _webRootProvider = webRootProvider;
        _previewRenderer = previewRenderer;
        _docNormalizer = docNormalizer;
    }

    public async Task<TemplateFileDto> Handle(ReplaceTemplateFileCommand request, CancellationToken cancellationToken)
    {
        // Only the name's suffix is checked, before any database or disk work; the content is
        // judged later by the normalizer.
        if (!HasAllowedExtension(request.FileName))
        {
            throw new Common.Exceptions.ValidationException(new[]
            {
                new ValidationFailure("FileName", "Only .docx, .doc or .rtf files are allowed.")
            });
        }

        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken);
        if (template is null)
            throw new NotFoundException(nameof(Domain.Entities.TemplatePackage), request.TemplateId);

        // A package owned by someone else gets the same NotFound as a missing one, so the two
        // cannot be told apart.
        if (template.UserId != request.UserId)
            throw new NotFoundException(nameof(Domain.Entities.TemplatePackage), request.TemplateId);

        var file = template.TemplateFiles.FirstOrDefault(f => f.Id == request.FileId)
            ?? throw new NotFoundException(nameof(Domain.Entities.TemplateFile), request.FileId);

        // Without a stored reference there is no path to overwrite.
        if (string.IsNullOrEmpty(file.ServerFileRef))
        {
            throw new InvalidOperationException("File on disk reference is missing.");
        }

        var webRoot = _webRootProvider.WebRootPath;
        // Leading slashes are trimmed so Path.Combine keeps the web root instead of treating the
        // reference as absolute; the check below rejects references that resolve outside it, e.g.
        // through "..".
        var fullPath = Path.GetFullPath(Path.Combine(webRoot, file.ServerFileRef.TrimStart('/', '\\')));
        if (!fullPath.StartsWith(Path.GetFullPath(webRoot), StringComparison.OrdinalIgnoreCase))
            throw new NotFoundException(nameof(Domain.Entities.TemplateFile), request.FileId);

        // FileMode.Create truncates the existing file, so the stored reference stays the same.
        await using (var stream = request.FileStream)
        await using (var fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write))
        {
            await request.FileStream.CopyToAsync(fs, cancellationToken);
        }

        // A converted .doc or .rtf is written back to the same path, so later reads always see
        // docx bytes.
        var diskBytes = await File.ReadAllBytesAsync(fullPath, cancellationToken);
        var normalized = _docNormalizer.EnsureDocx(diskBytes);
        if (normalized.WasConverted)
        {
            await File.WriteAllBytesAsync(fullPath, normalized.DocxBytes, cancellationToken);
        }

        file.OriginalName = request.FileName;

        // Each parse opens its own stream so it starts reading at offset zero.
        List<DocxMarker> markers;
        await using (var readForMarkers = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
        {
            markers = _docxParser.ParseMarkers(readForMarkers);
        }

        List<DocxMarker> highlights;
        await using (var highlightStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
        {
            highlights = _docxParser.ParseHighlightedFields(highlightStream);
        }

        List<DocxMarker> coloredFields;
        await using (var coloredStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
        {
            coloredFields = _docxParser.ParseColoredTextFields(coloredStream);
        }

        // Markers win over highlighted or colored fields with the same key, ignoring case; among
        // the rest the first wins, highlights before colored. Example: markers {Name}, highlights
        // {name, Date}, colored {date, City} give Name, Date, City.
        var markerKeys = new HashSet<string>(markers.Select(m => m.FieldKey), StringComparer.OrdinalIgnoreCase);
        var unifiedHighlights = highlights
            .Concat(coloredFields)
            .Where(h => !markerKeys.Contains(h.FieldKey))
            .GroupBy(h => h.FieldKey, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        var allFields = markers.Concat(unifiedHighlights).ToList();

        if (unifiedHighlights.Count > 0)
        {
            // A failed rewrite is ignored; the fields are already in allFields, so reconciliation
            // still runs.
            try { _docxParser.RewriteHighlightsToMarkers(fullPath); } catch { }
        }

        // Assumes existing field keys are unique ignoring case; a duplicate makes ToDictionary
        // throw.
        var existingFieldsByKey = template.TemplateFields
            .ToDictionary(f => f.FieldKey, StringComparer.OrdinalIgnoreCase);

        // New fields go after all existing ones, archived ones included: with 5 fields, new ones
        // get 5, 6 and so on.
        var sortOrder = template.TemplateFields.Count;

        // Reconciliation strategy: keep TemplateField rows stable by FieldKey.
        // Existing keys are just synced (repeatable flow, columns union) instead of being
        // recreated, so their ids stay the same.
        foreach (var m in allFields)
        {
            if (!existingFieldsByKey.TryGetValue(m.FieldKey, out var existing))
            {
                var newField = new Domain.Entities.TemplateField
                {
                    TemplatePackageId = request.TemplateId,
                    FieldKey = m.FieldKey,
                    DefaultLabel = m.DefaultLabel ?? m.FieldKey,
                    FieldType = m.DetectedType ?? default,
                    IsRepeatable = m.IsRepeatable,
                    SortOrder = sortOrder++,
                    RepeaterColumnsJson = m.IsRepeatable && m.RepeaterColumns is { Count: > 0 }
                        ? Application.Templates.RepeaterSchemaReconciler.Reconcile(null, m.RepeaterColumns)
                        : null
                };

                await _unitOfWork.Templates.AddFieldAsync(newField, cancellationToken);
                // Registered here so a repeated key later in allFields updates this field instead
                // of adding a second one.
                existingFieldsByKey[m.FieldKey] = newField;
            }
            else
            {
                // A key found again is unarchived; fields missing from this document are not
                // archived here.
                existing.IsArchived = false;

                // Repeatable flow (table/list markers) always wins: flip the kind and
                // union the column sets; simple markers keep the stable key.
                if (m.IsRepeatable)
                {
                    if (!existing.IsRepeatable)
                    {
                        existing.IsRepeatable = true;
                        existing.FieldType = Domain.Enums.FieldType.Repeater;
                    }
                    if (m.RepeaterColumns is { Count: > 0 })
                        existing.RepeaterColumnsJson = Application.Templates.RepeaterSchemaReconciler.Reconcile(
                            existing.RepeaterColumnsJson, m.RepeaterColumns);
                }
            }
        }

        // Saved first so the reload below includes the fields just added.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        var reloaded = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken);
        if (reloaded is not null)
        {
            var refreshedFile = reloaded.TemplateFiles.FirstOrDefault(f => f.Id == file.Id);
            var fieldByKey = reloaded.TemplateFields
                .ToDictionary(f => f.FieldKey, StringComparer.OrdinalIgnoreCase);
            var targetKeys = new HashSet<string>(allFields.Select(m => m.FieldKey), StringComparer.OrdinalIgnoreCase);

            if (refreshedFile is not null)
            {
                // Drop links of this file whose field key is no longer in the document.
                foreach (var fileField in refreshedFile.FileFields.ToList())
                {
                    var linkedKey = fileField.TemplateField?.FieldKey;
                    // A link whose field did not load counts as stale and is removed too.
                    if (linkedKey is null || !targetKeys.Contains(linkedKey))
                    {
                        await _unitOfWork.Templates.RemoveFileFieldByFieldAsync(file.Id, fileField.TemplateFieldId, cancellationToken);
                    }
                }

                // Fill links missing on this file but backed by a shared template field.
                var existingLinkedIds = refreshedFile.FileFields.Select(ff => ff.TemplateFieldId).ToHashSet();
                foreach (var key in targetKeys)
                {
                    if (fieldByKey.TryGetValue(key, out var field) && !existingLinkedIds.Contains(field.Id))
                    {
                        await _unitOfWork.Templates.AddFileFieldAsync(new Domain.Entities.TemplateFileField
                        {
                            TemplateFileId = file.Id,
                            TemplateFieldId = field.Id
                        }, cancellationToken);
                    }
                }
                await _unitOfWork.SaveChangesAsync(cancellationToken);
            }
        }

        // Mapped from the instance loaded first, which carries the new OriginalName.
        var dto = _mapper.Map<TemplateFileDto>(file);

        // Both counts are best effort; if reading fails they keep their default values.
        try
        {
            await using var countStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read);
            dto.CandidatePlaceholderCount = _docxParser.ParseCandidates(countStream).Count;
        }
        catch { }

        try
        {
            await using var repStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read);
            dto.RepeatableTableCandidateCount = _previewRenderer.CountRepeatableTableCandidates(repStream);
        }
        catch { }

        return dto;
    }

    private static readonly string[] AllowedExtensions = [".docx", ".doc", ".rtf"];

    private static bool HasAllowedExtension(string fileName)
    {
        return AllowedExtensions.Any(ext => fileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
    }
}
