/*
 * Turns one table's data row, chosen by the caller, into a Repeater field. Keys are normalized and
 * checked, the root key must be new to the template, and the file must exist on disk. Then an undo
 * snapshot is pushed, and IMarkerRewriter writes the markers into a temp copy that replaces the
 * file. Last, the field with its columns JSON is added and saved; NormalizeKey and IsValidKey
 * carry the key rule.
 */
using AutoMapper;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Application.Templates;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Exceptions;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;
using System.Text.RegularExpressions;

namespace MeldaRo.Application.Features.Templates.Commands.CreateRepeaterFromTable;

/// <summary>
/// Writes {root.column} markers into one table's data row and adds the Repeater field that
/// describes its columns. The pre-edit state goes on the undo stack first.
/// </summary>
public class CreateRepeaterFromTableHandler : IRequestHandler<CreateRepeaterFromTableCommand, TemplateFieldDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;
    private readonly IWebRootPathProvider _webRootProvider;
    private readonly IMarkerRewriter _rewriter;
    private readonly IPreviewHistoryStore _history;
    private readonly ITemplateSnapshotService _snapshots;

    public CreateRepeaterFromTableHandler(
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

    public async Task<TemplateFieldDto> Handle(CreateRepeaterFromTableCommand request, CancellationToken cancellationToken)
    {
        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken)
            ?? throw new NotFoundException(nameof(TemplatePackage), request.TemplateId);

        if (template.UserId != request.UserId)
            throw new NotFoundException(nameof(TemplatePackage), request.TemplateId);

        var templateFile = await _unitOfWork.Templates.GetFileAsync(request.FileId, cancellationToken)
            ?? throw new NotFoundException(nameof(TemplateFile), request.FileId);

        // A file belonging to another template, or an inactive file, answers as not found.
        if (templateFile.TemplatePackageId != request.TemplateId || !templateFile.IsActive)
            throw new NotFoundException(nameof(TemplateFile), request.FileId);

        if (string.IsNullOrWhiteSpace(templateFile.ServerFileRef))
            throw new DomainException("Template file has no backing storage reference.");

        // Root and column keys follow the field-key rule of PromoteHighlightHandler: trimmed,
        // lowercased, then letters, digits and underscores only.
        var rootKey = NormalizeKey(request.RootKey);
        // Only Key changes; Label, Type, Required, SortOrder and CellIndex pass through as sent.
        var columns = request.Columns.Select(c => c with { Key = NormalizeKey(c.Key) }).ToList();
        // " Qty " becomes "qty" and passes, while "Line Items" becomes "line items" and fails on
        // the space. "2nd" fails on its first character, and an empty column list fails as well.
        if (columns.Count == 0 || !IsValidKey(rootKey) || columns.Any(c => !IsValidKey(c.Key)))
            throw new ValidationException("Root and column keys must start with a letter or underscore and contain only lowercase letters, digits, and underscores.");

        // The check covers every field of the template, archived ones included.
        if (template.TemplateFields.Any(f => string.Equals(f.FieldKey, rootKey, StringComparison.OrdinalIgnoreCase)))
            throw new ConflictException($"Field key '{rootKey}' already exists in this template.");

        var physicalPath = Path.Combine(_webRootProvider.WebRootPath, templateFile.ServerFileRef.TrimStart('/'));
        if (!File.Exists(physicalPath))
            throw new NotFoundException(nameof(TemplateFile), request.FileId);

        var before = await _snapshots.CaptureAsync(template, cancellationToken);
        // The snapshot is pushed before the rewrite, so it stays on the stack even if the rewriter
        // then refuses the table.
        _history.PushUndo(request.TemplateId, before);

        // The rewrite goes to a sibling temp file that replaces the original only on success; a
        // table the rewriter refuses throws its DomainException and leaves the file as it was.
        var tempPath = $"{physicalPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var inStream = new FileStream(physicalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            await using (var outStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                _rewriter.InsertDottedMarkers(
                    inStream, outStream,
                    request.TableIndex, request.DataRowIndex, rootKey,
                    columns.Select(c => (c.CellIndex, c.Key)).ToList());
            }
            File.Move(tempPath, physicalPath, overwrite: true);
        }
        catch
        {
            if (File.Exists(tempPath))
            {
                // A failing cleanup is swallowed so that throw rethrows the rewrite's own
                // exception rather than the delete's.
                try { File.Delete(tempPath); } catch { }
            }
            throw;
        }

        // The column JSON is built from the normalized keys, so it names the same keys the markers
        // use.
        var columnsJson = TableRepeaterConverter.BuildRepeaterColumnsJson(columns
            .Select(c => new RepeaterColumn(c.Key, c.Label, c.Type, c.Required, c.SortOrder))
            .ToList());
        var field = await TableRepeaterConverter.AddRepeaterFieldAsync(
            _unitOfWork, templateFile, new PendingRepeaterField(rootKey, columnsJson),
            string.IsNullOrWhiteSpace(request.GroupName) ? null : request.GroupName.Trim(),
            template.TemplateFields.Count, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return _mapper.Map<TemplateFieldDto>(field);
    }

    /// <summary>
    /// A null key becomes empty text, which then fails IsValidKey.
    /// </summary>
    private static string NormalizeKey(string? key) => (key ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// The first character must be a lowercase ASCII letter or underscore, followed only by
    /// lowercase ASCII letters, digits or underscores.
    /// </summary>
    private static bool IsValidKey(string key) => Regex.IsMatch(key, @"^[a-z_][a-z0-9_]*$");
}
