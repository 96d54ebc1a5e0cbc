/*
 * Applies one field edit to a template owned by the requesting user, after loading the template
 * with its files and fields. If a new key is given, the handler renames the field key and rewrites
 * the markers in each active stored file on disk. It then re-parses that file and adds or removes
 * the file-to-field link so the link matches the markers actually found. Afterwards the display
 * settings are upserted as a separate override record and the enrichment values are written
 * straight onto the field. One SaveChangesAsync call at the end comes before the field is mapped
 * to a DTO.
 */
using System.Text.RegularExpressions;
using AutoMapper;
using FluentValidation.Results;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Application.Templates;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Templates.Commands.UpsertFieldOverride;

public class UpsertFieldOverrideHandler : IRequestHandler<UpsertFieldOverrideCommand, TemplateFieldDto>
{
    /// <summary>
    /// Keys start with a lowercase letter followed only by lowercase letters, digits or
    /// underscores; "full_name2" passes, while "2name" and "full-name" fail.
    /// </summary>
    private static readonly Regex FieldKeyPattern = new(@"^[a-z][a-z0-9_]*$", RegexOptions.Compiled);

    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;
    private readonly IMarkerRewriter _markerRewriter;
    private readonly IWebRootPathProvider _webRootProvider;
    private readonly IDocxParserService _docxParser;

    public UpsertFieldOverrideHandler(
        IUnitOfWork unitOfWork,
        IMapper mapper,
        IMarkerRewriter markerRewriter,
        IWebRootPathProvider webRootProvider,
        IDocxParserService docxParser)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
        _markerRewriter = markerRewriter;
        _webRootProvider = webRootProvider;
        _docxParser = docxParser;
    }

    public async Task<TemplateFieldDto> Handle(UpsertFieldOverrideCommand request, CancellationToken cancellationToken)
    {
        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken)
            ?? throw new NotFoundException(nameof(TemplatePackage), request.TemplateId);

        // A template owned by another user raises the same exception as a missing one, so the two
        // cases look identical to the caller.
        if (template.UserId != request.UserId)
            throw new NotFoundException(nameof(TemplatePackage), request.TemplateId);

        var field = template.TemplateFields.FirstOrDefault(f => f.Id == request.FieldId)
            ?? throw new NotFoundException(nameof(TemplateField), request.FieldId);

        // The comparison uses the raw input, so " name " enters this block even when the key is
        // already "name", and becomes "name" after trimming.
        if (!string.IsNullOrWhiteSpace(request.NewFieldKey) &&
            !string.Equals(request.NewFieldKey, field.FieldKey, StringComparison.Ordinal))
        {
            var newKey = request.NewFieldKey.Trim().ToLowerInvariant();
            if (!FieldKeyPattern.IsMatch(newKey))
                throw new ValidationException([new ValidationFailure("NewFieldKey", "Field key chỉ chứa chữ thường, số, dấu gạch dưới và phải bắt đầu bằng chữ cái.")]);

            // The duplicate check ignores case and skips the field being renamed, so renaming a
            // field to its own key never fails here.
            if (template.TemplateFields.Any(f => f.Id != field.Id && string.Equals(f.FieldKey, newKey, StringComparison.OrdinalIgnoreCase)))
                throw new ValidationException([new ValidationFailure("NewFieldKey", $"Field key '{newKey}' đã được dùng trong template này.")]);

            // The old key is kept to tell the rewriter which markers to rename; the entity's key
            // changes before any file is touched.
            var oldKey = field.FieldKey;
            field.FieldKey = newKey;

            var webRoot = _webRootProvider.WebRootPath;
            foreach (var file in template.TemplateFiles.Where(f => f.IsActive && !string.IsNullOrEmpty(f.ServerFileRef)))
            {
                // Leading slashes are stripped because Path.Combine discards webRoot when the
                // second part is rooted.
                var filePath = Path.GetFullPath(Path.Combine(webRoot, file.ServerFileRef!.TrimStart('/', '\\')));
                // Missing files are skipped without error.
                if (!File.Exists(filePath)) continue;

                try
                {
                    _markerRewriter.RenameMarkerKey(filePath, oldKey, newKey);
                }
                catch
                {
                    // If rewriting fails, that file's links are left unchanged and the loop moves
                    // on.
                    continue;
                }

                try
                {
                    // The rewritten file is parsed again, so links follow the markers it actually
                    // contains rather than the assumption that the rename worked.
                    List<DocxMarker> markers;
                    await using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        markers = _docxParser.ParseMarkers(fs);
                    }

                    var parserFoundNew = markers.Any(m => string.Equals(m.FieldKey, newKey, StringComparison.OrdinalIgnoreCase));
                    var linkExists = file.FileFields.Any(ff => ff.TemplateFieldId == field.Id);

                    // A link is added when the new key appears but no link exists, and removed
                    // when the key is gone but a link remains; otherwise it is left as is.
                    if (parserFoundNew && !linkExists)
                    {
                        await _unitOfWork.Templates.AddFileFieldAsync(new TemplateFileField
                        {
                            TemplateFileId = file.Id,
                            TemplateFieldId = field.Id
                        }, cancellationToken);
                    }
                    else if (!parserFoundNew && linkExists)
                    {
                        await _unitOfWork.Templates.RemoveFileFieldByFieldAsync(file.Id, field.Id, cancellationToken);
                    }
                }
                catch
                {
                    // Rename succeeded but we couldn't re-parse or update links.
                }
            }
        }

        // These five display settings go into the override record, not onto the field entity.
        var fieldOverride = new TemplateFieldOverride
        {
            TemplateFieldId = field.Id,
            CustomLabel = request.CustomLabel,
            CustomType = request.CustomType,
            IsRequired = request.IsRequired,
            HelpText = request.HelpText,
            SortOrder = request.SortOrder
        };

        await _unitOfWork.Templates.UpsertFieldOverrideAsync(fieldOverride, cancellationToken);

        // The nullable flags change the field only when a value is supplied.
        if (request.IsRepeatable.HasValue)
            field.IsRepeatable = request.IsRepeatable.Value;
        if (request.RepeaterValuesPerLine.HasValue)
            field.RepeaterValuesPerLine = request.RepeaterValuesPerLine.Value;

        // Admin enrichment overrides — direct update
        if (request.GroupName is not null)
        {
            // Null leaves the value as is, while whitespace-only input clears it; "  " clears
            // GroupName and " Personal " is stored as "Personal".
            var trimmed = request.GroupName.Trim();
            field.GroupName = trimmed.Length == 0 ? null : trimmed;
        }
        if (request.SelectOptions is not null)
        {
            var trimmed = request.SelectOptions.Trim();
            field.SelectOptions = trimmed.Length == 0 ? null : trimmed;
        }
        // JSON values are not trimmed, so only an exactly empty string clears them, and "  " is
        // stored as given.
        if (request.DefaultValueJson is not null)
            field.DefaultValueJson = request.DefaultValueJson.Length == 0 ? null : request.DefaultValueJson;
        if (request.ValidationRulesJson is not null)
            field.ValidationRulesJson = request.ValidationRulesJson.Length == 0 ? null : request.ValidationRulesJson;
        if (request.RepeaterColumnsJson is not null)
            field.RepeaterColumnsJson = request.RepeaterColumnsJson.Length == 0 ? null : request.RepeaterColumnsJson;

        // Runs once after all edits, including a key rename whose files were already rewritten on
        // disk.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // The DTO reflects the field entity as changed in memory above.
        return _mapper.Map<TemplateFieldDto>(field);
    }
}
