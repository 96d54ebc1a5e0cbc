/*
 * Converts every qualifying table in one template file into a Repeater field. First come checks on
 * ownership, on the file and on its disk copy. Then an undo snapshot is pushed and
 * TableRepeaterConverter rewrites the file, returning the tables it converted. Each of those
 * becomes a field; all are saved together and returned as DTOs.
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

namespace MeldaRo.Application.Features.Templates.Commands.ConvertAllTablesToRepeaters;

/// <summary>
/// Turns every table of the file that TableRepeaterConverter detects into {root.column} markers
/// and one Repeater field per table. The pre-edit state goes on the undo stack first.
/// </summary>
public class ConvertAllTablesToRepeatersHandler : IRequestHandler<ConvertAllTablesToRepeatersCommand, List<TemplateFieldDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;
    private readonly IWebRootPathProvider _webRootProvider;
    private readonly IDocxParserService _docxParser;
    private readonly IMarkerRewriter _rewriter;
    private readonly IPreviewHistoryStore _history;
    private readonly ITemplateSnapshotService _snapshots;

    public ConvertAllTablesToRepeatersHandler(
        IUnitOfWork unitOfWork,
        IMapper mapper,
        IWebRootPathProvider webRootProvider,
        IDocxParserService docxParser,
        IMarkerRewriter rewriter,
        IPreviewHistoryStore history,
        ITemplateSnapshotService snapshots)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
        _webRootProvider = webRootProvider;
        _docxParser = docxParser;
        _rewriter = rewriter;
        _history = history;
        _snapshots = snapshots;
    }

    public async Task<List<TemplateFieldDto>> Handle(ConvertAllTablesToRepeatersCommand request, CancellationToken cancellationToken)
    {
        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken)
            ?? throw new NotFoundException(nameof(TemplatePackage), request.TemplateId);

        if (template.UserId != request.UserId)
            throw new NotFoundException(nameof(TemplatePackage), request.TemplateId);

        var templateFile = await _unitOfWork.Templates.GetFileAsync(request.FileId, cancellationToken)
            ?? throw new NotFoundException(nameof(TemplateFile), request.FileId);

        // A file belonging to another template, or an inactive file, answers as not found just
        // like a missing one.
        if (templateFile.TemplatePackageId != request.TemplateId || !templateFile.IsActive)
            throw new NotFoundException(nameof(TemplateFile), request.FileId);

        if (string.IsNullOrWhiteSpace(templateFile.ServerFileRef))
            throw new DomainException("Template file has no backing storage reference.");

        var physicalPath = Path.Combine(_webRootProvider.WebRootPath, templateFile.ServerFileRef.TrimStart('/'));
        if (!File.Exists(physicalPath))
            throw new NotFoundException(nameof(TemplateFile), request.FileId);

        // The snapshot is pushed before detection, so an undo entry exists even when no table
        // qualifies and the returned list is empty.
        var before = await _snapshots.CaptureAsync(template, cancellationToken);
        _history.PushUndo(request.TemplateId, before);

        // Root keys already used by the template's fields are not given to a table again.
        var takenKeys = new HashSet<string>(template.TemplateFields.Select(f => f.FieldKey), StringComparer.OrdinalIgnoreCase);
        var pending = await TableRepeaterConverter.DetectAndRewriteAsync(
            physicalPath, _docxParser, _rewriter, takenKeys, cancellationToken);

        // Sort orders continue after the existing fields: with 5 fields and 2 converted tables,
        // the new ones get 5 and 6.
        var sortOrder = template.TemplateFields.Count;
        var fields = new List<TemplateField>(pending.Count);
        foreach (var p in pending)
            fields.Add(await TableRepeaterConverter.AddRepeaterFieldAsync(
                _unitOfWork, templateFile, p, groupName: null, sortOrder++, cancellationToken));
        // One save commits all the new fields; the file itself was already rewritten by
        // DetectAndRewriteAsync.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Only the new fields are returned, in the order the converter reported the tables.
        return _mapper.Map<List<TemplateFieldDto>>(fields);
    }
}
