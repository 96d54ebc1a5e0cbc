/*
 * Reads each active template file from under the web root through the docx parser, turns the
 * markers, colors, highlights, candidate patterns or AI suggestions it finds into template fields,
 * and records the run as an Analyze job. One case-insensitive map from field key to field is built
 * from the stored fields and shared by every mode block, so a key added by one file or block is
 * not added again by a later one. Both runs the markup block and then the AI block; every other
 * mode runs a single block. The job is written only after all field work has finished without
 * throwing.
 */
using MediatR;
using MeldaRo.Application.DTOs.Jobs;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Enums;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;
using MeldaRo.Application.Services.AI;
using AutoMapper;
using Microsoft.Extensions.Logging;

namespace MeldaRo.Application.Features.Templates.Commands.AnalyzeTemplate;

/// <summary>
/// Finds fields in a template's active .docx files by the requested mode, merges them into the
/// existing fields by key (ignoring case), marks the template Review and returns a Completed job.
/// </summary>
public class AnalyzeTemplateHandler : IRequestHandler<AnalyzeTemplateCommand, JobDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;
    private readonly IDocxParserService _docxParser;
    private readonly IWebRootPathProvider _webRootProvider;
    /// <summary>
    /// Picks the analyzer for the chosen AI provider; used only by the Ai and Both modes.
    /// </summary>
    private readonly AiAnalyzerFactory _aiFactory;
    private readonly IEncryptionService _encryptionService;
    /// <summary>
    /// Its IsEditionEnabled flag decides whether the Ai and Both modes are refused before any other
    /// work is done.
    /// </summary>
    private readonly IMachineKeyService _machineKeyService;
    private readonly ILogger<AnalyzeTemplateHandler> _logger;

    public AnalyzeTemplateHandler(
        IUnitOfWork unitOfWork,
        IMapper mapper,
        IDocxParserService docxParser,
        IWebRootPathProvider webRootProvider,
        AiAnalyzerFactory aiFactory,
        IEncryptionService encryptionService,
        IMachineKeyService machineKeyService,
        ILogger<AnalyzeTemplateHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
        _docxParser = docxParser;
        _webRootProvider = webRootProvider;
        _aiFactory = aiFactory;
        _encryptionService = encryptionService;
        _machineKeyService = machineKeyService;
        _logger = logger;
    }

    /// <summary>
    /// Each mode's block has its own guard, so one block runs for Candidate, ColoredText, Markup
    /// and Ai, and two run for Both (markup first, then AI); a mode matching no guard adds no
    /// fields but still marks the template and records a job.
    /// </summary>
    public async Task<JobDto> Handle(AnalyzeTemplateCommand request, CancellationToken cancellationToken)
    {
        // Edition gating: AI/Both modes not available in offline Edition
        if ((request.Mode == AnalyzeMode.Ai || request.Mode == AnalyzeMode.Both) && _machineKeyService.IsEditionEnabled)
            throw new ValidationException(new[] { new FluentValidation.Results.ValidationFailure("Mode", "Chế độ phân tích AI không khả dụng trên phiên bản đặc biệt (offline).") });

        // Comes after the mode check, so a refused mode never loads the template.
        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken)
            ?? throw new NotFoundException(nameof(TemplatePackage), request.TemplateId);

        // A template owned by another user raises the same NotFoundException as a missing one, so
        // the caller cannot tell the two apart.
        if (template.UserId != request.UserId)
            throw new NotFoundException(nameof(TemplatePackage), request.TemplateId);

        // Inactive files are ignored by every mode.
        var activeFiles = template.TemplateFiles.Where(f => f.IsActive).ToList();
        // ToDictionary needs the stored keys to be unique ignoring case; two stored keys such as
        // "Name" and "name" make it throw before any analysis runs.
        var existingFieldsByKey = template.TemplateFields.ToDictionary(f => f.FieldKey, StringComparer.OrdinalIgnoreCase);
        // New fields are numbered after the stored ones across every block that runs: with 3
        // stored fields, the next new ones get SortOrder 3, 4, 5.
        var sortOrder = template.TemplateFields.Count;

        // ── Candidate mode: scan document for cmb:/txt: patterns → IsCandidate = true ──
        if (request.Mode == AnalyzeMode.Candidate)
        {
            foreach (var file in activeFiles)
            {
                // Files without a stored reference, or missing on disk, are skipped silently, here
                // and in every other mode.
                if (string.IsNullOrEmpty(file.ServerFileRef)) continue;
                // The leading slash is trimmed because Path.Combine returns a rooted second path
                // unchanged, which would drop the web root; "/files/a.docx" becomes the web root
                // plus files/a.docx.
                var fullPath = Path.Combine(_webRootProvider.WebRootPath, file.ServerFileRef.TrimStart('/'));
                if (!File.Exists(fullPath)) continue;

                List<DocxCandidate> candidates;
                await using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
                    candidates = _docxParser.ParseCandidates(stream);

                foreach (var c in candidates)
                {
                    // Keys already stored or found in an earlier file are left untouched, so
                    // candidates never change existing fields.
                    if (!existingFieldsByKey.TryGetValue(c.FieldKey, out _))
                    {
                        // Candidate fields keep the marker kind and the raw matched text; the
                        // DateVnComposite kind becomes a Date field and any other kind a Text
                        // field, and a missing suggested label falls back to the key.
                        var field = new TemplateField
                        {
                            TemplatePackageId = request.TemplateId,
                            FieldKey = c.FieldKey,
                            DefaultLabel = c.SuggestedLabel ?? c.FieldKey,
                            FieldType = c.Kind == MarkerKind.DateVnComposite ? FieldType.Date : FieldType.Text,
                            IsCandidate = true,
                            MarkerKind = c.Kind,
                            CandidateRawText = c.RawText,
                            SortOrder = sortOrder++
                        };
                        await _unitOfWork.Templates.AddFieldAsync(field, cancellationToken);
                        // Recording the new field here stops a later candidate or file with the
                        // same key, in any letter case, from adding it twice.
                        existingFieldsByKey[c.FieldKey] = field;
                    }
                }
            }
        }

        // ── Colored mode: detect font-color-based fields ──
        if (request.Mode == AnalyzeMode.ColoredText)
        {
            foreach (var file in activeFiles)
            {
                if (string.IsNullOrEmpty(file.ServerFileRef)) continue;
                var fullPath = Path.Combine(_webRootProvider.WebRootPath, file.ServerFileRef.TrimStart('/'));
                if (!File.Exists(fullPath)) continue;

                var detected = new List<DocxMarker>();
                // Colored and highlighted fields are read from two fresh streams so each parser
                // starts at the beginning of the file; colored results come first in the list, so
                // on a shared key the colored label is the one used.
                await using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
                    detected.AddRange(_docxParser.ParseColoredTextFields(stream));
                await using (var highlightStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
                    detected.AddRange(_docxParser.ParseHighlightedFields(highlightStream));

                foreach (var d in detected)
                {
                    // As in candidate mode, only unseen keys become new Text fields, and nothing
                    // stored is changed.
                    if (!existingFieldsByKey.TryGetValue(d.FieldKey, out _))
                    {
                        var field = new TemplateField
                        {
                            TemplatePackageId = request.TemplateId,
                            FieldKey = d.FieldKey,
                            DefaultLabel = d.DefaultLabel ?? d.FieldKey,
                            FieldType = FieldType.Text,
                            SortOrder = sortOrder++
                        };
                        await _unitOfWork.Templates.AddFieldAsync(field, cancellationToken);
                        existingFieldsByKey[d.FieldKey] = field;
                    }
                }
            }
        }

        // ── Markup mode + Both mode: parse markers ──
        if (request.Mode == AnalyzeMode.Markup || request.Mode == AnalyzeMode.Both)
        {
            // Collect all markers across all active files, merging repeater columns by FieldKey
            var allDetected = new Dictionary<string, (FieldType InferredType, bool HasExplicitType, string DefaultLabel, bool IsRepeatable, List<string> Columns)>(StringComparer.OrdinalIgnoreCase);

            // Markers from all files are merged into allDetected first, and fields are touched
            // only after the last file, so a key seen in several files yields one field.
            foreach (var file in activeFiles)
            {
                if (string.IsNullOrEmpty(file.ServerFileRef)) continue;
                var fullPath = Path.Combine(_webRootProvider.WebRootPath, file.ServerFileRef.TrimStart('/'));
                if (!File.Exists(fullPath)) continue;

                List<DocxMarker> detected;
                await using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
                    detected = _docxParser.ParseMarkers(stream);

                foreach (var d in detected)
                {
                    if (!allDetected.TryGetValue(d.FieldKey, out var existing))
                    {
                        // First sighting: a marker without a type counts as Text with
                        // HasExplicitType false, the label is the key itself, and the columns are
                        // copied into a new list so later merges leave the parser's array alone.
                        allDetected[d.FieldKey] = (
                            d.DetectedType ?? FieldType.Text,
                            d.DetectedType != null,
                            d.FieldKey,
                            d.IsRepeatable,
                            new List<string>(d.RepeaterColumns ?? Array.Empty<string>())
                        );
                    }
                    else
                    {
                        // Once any marker for a key is repeatable, the key stays repeatable and
                        // its type becomes Repeater; otherwise the first marker's type is kept,
                        // and a later marker's type only sets HasExplicitType.
                        var isRepeatable = existing.IsRepeatable || d.IsRepeatable;
                        var inferredType = isRepeatable ? FieldType.Repeater : existing.InferredType;

                        var hasExplicitType = existing.HasExplicitType || d.DetectedType != null;
                        
                        // Columns are unioned ignoring case, in first-seen order: {A, B} followed
                        // by {b, C} gives {A, B, C}.
                        var cols = existing.Columns;
                        if (d.RepeaterColumns != null)
                        {
                            foreach (var c in d.RepeaterColumns)
                            {
                                if (!cols.Contains(c, StringComparer.OrdinalIgnoreCase))
                                    cols.Add(c);
                            }
                        }
                        allDetected[d.FieldKey] = (inferredType, hasExplicitType, existing.DefaultLabel, isRepeatable, cols);
                    }
                }

                // Highlighted (brightly colored) text fields — pre-marked placeholders
                await using (var hStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
                {
                    // Highlights only fill keys no marker has claimed so far, as plain Text with
                    // no explicit type; a marker for the same key in a later file merges into this
                    // entry and keeps the highlight's label.
                    var highlights = _docxParser.ParseHighlightedFields(hStream);
                    foreach (var d in highlights)
                    {
                        if (!allDetected.ContainsKey(d.FieldKey))
                        {
                            allDetected[d.FieldKey] = (FieldType.Text, false, d.DefaultLabel ?? d.FieldKey, false, new List<string>());
                        }
                    }
                }
            }

            // Update existing fields or create new ones
            foreach (var (fieldKey, (inferredType, hasExplicitType, label, isRepeatable, columns)) in allDetected)
            {
                // For a stored field the label is never changed; only its type, repeatable flag
                // and columns are updated.
                if (existingFieldsByKey.TryGetValue(fieldKey, out var existing))
                {
                    // Re-run: update inferred type only if explicit in markup, then merge repeater columns
                    if (hasExplicitType)
                        existing.FieldType = inferredType;

                    // Repeatable wins over an explicit type, so a key marked both as a date and as
                    // repeatable ends up as Repeater.
                    if (isRepeatable)
                    {
                        existing.IsRepeatable = true;
                        existing.FieldType = FieldType.Repeater;
                    }

                    // The stored column JSON is reconciled with the merged columns rather than
                    // replaced; when no columns were found it stays as it was.
                    if (isRepeatable && columns.Count > 0)
                        existing.RepeaterColumnsJson = MeldaRo.Application.Templates.RepeaterSchemaReconciler.Reconcile(existing.RepeaterColumnsJson, columns);
                }
                else
                {
                    // A new repeater with no columns gets null column JSON.
                    var repeaterJson = isRepeatable && columns.Count > 0 ? MeldaRo.Application.Templates.RepeaterSchemaReconciler.Reconcile(null, columns) : null;
                    var field = new TemplateField
                    {
                        TemplatePackageId = request.TemplateId,
                        FieldKey = fieldKey,
                        DefaultLabel = label,
                        FieldType = inferredType,
                        IsRepeatable = isRepeatable,
                        SortOrder = sortOrder++,
                        RepeaterColumnsJson = repeaterJson
                    };
                    await _unitOfWork.Templates.AddFieldAsync(field, cancellationToken);
                    existingFieldsByKey[fieldKey] = field;
                }
            }
        }

        // ── AI mode (or both): call AI provider ──
        if (request.Mode == AnalyzeMode.Ai || request.Mode == AnalyzeMode.Both)
        {
            // The integration may be null; every later access uses ?. so that case reaches the key
            // check below.
            var integration = await _unitOfWork.Integrations.GetByUserIdAsync(request.UserId, cancellationToken);
            // Enum.TryParse fails on a null or unknown name, which selects Gemini; a blank model
            // name falls back to the catalog default for the provider.
            var provider = Enum.TryParse<AiProvider>(integration?.PreferredAiProvider, out var p) ? p : AiProvider.Gemini;
            var selectedModel = !string.IsNullOrWhiteSpace(integration?.PreferredAiModel)
                ? integration.PreferredAiModel
                : AiModelCatalog.GetDefaultModel(provider);

            // Every provider other than OpenAI and Claude uses the Gemini key.
            var encryptedKey = provider switch
            {
                AiProvider.OpenAI => integration?.OpenAiApiKeyEnc,
                AiProvider.Claude => integration?.ClaudeApiKeyEnc,
                _ => integration?.GeminiApiKeyEnc
            };

            // A missing integration and a missing key for the chosen provider both stop here,
            // before any file is read.
            if (encryptedKey == null)
                throw new ValidationException(new[] {
                    new FluentValidation.Results.ValidationFailure("AiApiKey", $"{provider} API key chưa được cấu hình. Vào Cài đặt để thêm API key.")
                });

            // Decrypted only after the key is known to exist.
            var apiKey = _encryptionService.Decrypt(encryptedKey);

            // Extract full doc text from all active files
            var docText = new System.Text.StringBuilder();
            // The text of all usable active files is joined, one AppendLine per file, and sent as
            // a single request.
            foreach (var file in activeFiles)
            {
                if (string.IsNullOrEmpty(file.ServerFileRef)) continue;
                var fullPath = Path.Combine(_webRootProvider.WebRootPath, file.ServerFileRef.TrimStart('/'));
                if (!File.Exists(fullPath)) continue;

                // The using declaration closes each stream at the end of its loop pass.
                await using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read);
                docText.AppendLine(_docxParser.ExtractFullText(stream));
            }

            var analyzer = _aiFactory.Resolve(provider);
            List<MeldaRo.Domain.Interfaces.Services.AiFieldSuggestion> suggestions;
            // Any exception from the provider, cancellation included, is logged with the original
            // and rethrown as InvalidOperationException carrying only its message.
            try
            {
                suggestions = await analyzer.SuggestFieldsAsync(docText.ToString(), apiKey, selectedModel, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "AI analysis failed for template {TemplateId} provider {Provider}", request.TemplateId, provider);
                throw new InvalidOperationException($"AI phân tích thất bại: {ex.Message}");
            }

            // Existing fields are kept; AI suggestions only add new keys.
            foreach (var suggestion in suggestions)
            {
                // The lookup ignores case but the label check uses ==, which is case-sensitive: a
                // stored field "name" labelled "name" matched by the suggestion "NAME" keeps its
                // label. In Ai mode stored fields are never changed.
                if (existingFieldsByKey.TryGetValue(suggestion.FieldKey, out var existing))
                {
                    // In Both mode: take the AI label when the existing label is the raw key
                    if (request.Mode == AnalyzeMode.Both && existing.DefaultLabel == suggestion.FieldKey)
                        existing.DefaultLabel = suggestion.Label;
                    continue;
                }

                // An unknown or missing type name from the AI becomes Text; the AI's IsRequired
                // flag is applied only to new fields.
                var fieldType = ParseFieldType(suggestion.FieldType);
                var field = new TemplateField
                {
                    TemplatePackageId = request.TemplateId,
                    FieldKey = suggestion.FieldKey,
                    DefaultLabel = suggestion.Label,
                    FieldType = fieldType,
                    IsRequired = suggestion.IsRequired,
                    SortOrder = sortOrder++
                };
                await _unitOfWork.Templates.AddFieldAsync(field, cancellationToken);
                existingFieldsByKey[suggestion.FieldKey] = field;
            }
        }

        // The template is marked Review even when no field was found.
        template.Status = TemplateStatus.Review;

        // The job is created only after every field change above has finished.
        var job = new Job
        {
            UserId = request.UserId,
            JobType = JobType.Analyze,
            Status = JobStatus.Pending,
            ReferenceId = request.TemplateId
        };
        // job.Id is read right after CreateAsync, so it must be set by then; the first save
        // persists the fields, the Review status, the job and the AnalyzeJobId link together.
        await _unitOfWork.Jobs.CreateAsync(job, cancellationToken);
        template.AnalyzeJobId = job.Id.ToString();
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // The first save stored the job as Pending; the status is then switched and saved again in
        // a second call.
        job.Status = JobStatus.Completed;
        await _unitOfWork.Jobs.UpdateAsync(job, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return _mapper.Map<JobDto>(job);
    }

    /// <summary>
    /// Matching ignores case through ToLowerInvariant: "Date" gives Date, while null or an unlisted
    /// name such as "email" gives Text.
    /// </summary>
    private static FieldType ParseFieldType(string? typeName) => typeName?.ToLowerInvariant() switch
    {
        "textarea" => FieldType.Textarea,
        "number" => FieldType.Number,
        "date" => FieldType.Date,
        "select" => FieldType.Select,
        "boolean" => FieldType.Boolean,
        "currency" => FieldType.Currency,
        "repeater" => FieldType.Repeater,
        _ => FieldType.Text
    };
}
