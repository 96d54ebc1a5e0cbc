/*
 * Promotes a template's candidate fields by rewriting candidate spans in its files into {key}
 * markers. After the ownership check, live candidates are keyed by field key; with none, nothing
 * is captured or written. Otherwise a snapshot goes on the undo stack, each usable file is parsed,
 * matching spans are rewritten in place, and file links are added for the fields found. Fields
 * found in at least one file stop being candidates, and one save commits links and flags.
 */
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Templates.Commands.CommitTemplate;

/// <summary>
/// Writes a {key} marker in place of each candidate the analyze run found, in every active file,
/// and turns the promoted candidates into ordinary fields linked to their files.
/// </summary>
public class CommitTemplateHandler : IRequestHandler<CommitTemplateCommand, int>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IDocxParserService _docxParser;
    private readonly IWebRootPathProvider _webRootProvider;
    private readonly IPreviewHistoryStore _history;
    private readonly ITemplateSnapshotService _snapshots;

    public CommitTemplateHandler(
        IUnitOfWork unitOfWork,
        IDocxParserService docxParser,
        IWebRootPathProvider webRootProvider,
        IPreviewHistoryStore history,
        ITemplateSnapshotService snapshots)
    {
        _unitOfWork = unitOfWork;
        _docxParser = docxParser;
        _webRootProvider = webRootProvider;
        _history = history;
        _snapshots = snapshots;
    }

    public async Task<int> Handle(CommitTemplateCommand request, CancellationToken cancellationToken)
    {
        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken)
            ?? throw new NotFoundException(nameof(TemplatePackage), request.TemplateId);

        // Another user's template raises the same NotFoundException as a missing one.
        if (template.UserId != request.UserId)
            throw new NotFoundException(nameof(TemplatePackage), request.TemplateId);

        // Keys are unique ignoring case within a template, as AnalyzeTemplateHandler keeps them.
        var candidates = template.TemplateFields
            .Where(f => f.IsCandidate && !f.IsArchived)
            .ToDictionary(f => f.FieldKey, StringComparer.OrdinalIgnoreCase);
        if (candidates.Count == 0) return 0;

        // The pre-commit state goes on the undo stack before any file is rewritten.
        var before = await _snapshots.CaptureAsync(template, cancellationToken);
        _history.PushUndo(request.TemplateId, before);

        var promoted = new HashSet<TemplateField>();
        foreach (var file in template.TemplateFiles.Where(f => f.IsActive && !string.IsNullOrWhiteSpace(f.ServerFileRef)))
        {
            var path = Path.Combine(_webRootProvider.WebRootPath, file.ServerFileRef!.TrimStart('/'));
            // A file whose reference points to nothing on disk is skipped without error.
            if (!File.Exists(path)) continue;

            List<DocxCandidate> found;
            // The read stream is disposed before PromoteCandidates opens the same path to write
            // it.
            await using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                found = _docxParser.ParseCandidates(stream);

            // Only spans whose key is still a candidate of this template are promoted.
            var matches = found
                .Where(c => candidates.ContainsKey(c.FieldKey))
                .Select(c => (Candidate: c, Field: candidates[c.FieldKey]))
                .ToList();
            if (matches.Count == 0) continue;

            _docxParser.PromoteCandidates(path, matches
                .Select(m => new CandidatePromotion(m.Candidate.RawText, m.Candidate.ParagraphIndex,
                    m.Candidate.StartOffset, m.Field.FieldKey, m.Candidate.Kind))
                .ToList());

            foreach (var field in matches.Select(m => m.Field).Distinct())
            {
                // A link is added only when the file has none for this field, so committing again
                // does not add a second one.
                if (!file.FileFields.Any(ff => ff.TemplateFieldId == field.Id))
                    await _unitOfWork.Templates.AddFileFieldAsync(
                        new TemplateFileField { TemplateFileId = file.Id, TemplateFieldId = field.Id },
                        cancellationToken);
                // The set counts each field once across files. A candidate found twice in one file
                // and once in another adds one entry, at most two links, and 1 to the result.
                promoted.Add(field);
            }
        }

        // Candidates that matched no span in any file keep IsCandidate true and are not counted.
        foreach (var field in promoted)
            field.IsCandidate = false;

        // The files on disk are already rewritten when this save runs; the undo snapshot was
        // captured before any of them.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return promoted.Count;
    }
}
