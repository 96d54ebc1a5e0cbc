/*
 * Asks the user's chosen AI provider which placeholders a template's DOCX file contains, and
 * labels each one as already mapped or new by comparing it with the package's saved fields. The
 * handler checks ownership and that the file is active. It then reads the file text from under the
 * web root, resolves provider, model and decrypted key from the user's integration settings, and
 * calls the analyzer. Nothing is saved; the result is a preview list with its count.
 */
using FluentValidation.Results;
using MediatR;
using Microsoft.Extensions.Logging;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Application.Services.AI;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Enums;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Features.Templates.Queries.NormalizePreview;

public class NormalizePreviewHandler
    : IRequestHandler<NormalizePreviewQuery, NormalizePreviewResult>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IDocxParserService _docxParser;
    private readonly AiAnalyzerFactory _aiFactory;
    private readonly IEncryptionService _encryptionService;
    private readonly IWebRootPathProvider _webRootProvider;
    private readonly ILogger<NormalizePreviewHandler> _logger;

    public NormalizePreviewHandler(
        IUnitOfWork unitOfWork,
        IDocxParserService docxParser,
        AiAnalyzerFactory aiFactory,
        IEncryptionService encryptionService,
        IWebRootPathProvider webRootProvider,
        ILogger<NormalizePreviewHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _docxParser = docxParser;
        _aiFactory = aiFactory;
        _encryptionService = encryptionService;
        _webRootProvider = webRootProvider;
        _logger = logger;
    }

    public async Task<NormalizePreviewResult> Handle(NormalizePreviewQuery query, CancellationToken cancellationToken)
    {
        // 1. Load template (CRITICAL: include files for file ref access)
        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(query.TemplateId, cancellationToken)
            ?? throw new NotFoundException(nameof(TemplatePackage), query.TemplateId);

        // A package owned by another user raises the same NotFound as a missing one, so callers
        // cannot tell the two apart.
        if (template.UserId != query.UserId)
            throw new NotFoundException(nameof(TemplatePackage), query.TemplateId);

        // 2. Find target file
        var targetFile = template.TemplateFiles
            .FirstOrDefault(f => f.Id == query.FileId && f.IsActive)
            ?? throw new NotFoundException(nameof(TemplateFile), query.FileId);

        if (string.IsNullOrEmpty(targetFile.ServerFileRef))
            throw new NotFoundException(nameof(TemplateFile), query.FileId);

        // 3. Read target DOCX file from disk — CWE-22 guard
        var webRootPath = _webRootProvider.WebRootPath;
        // Leading slashes and backslashes are trimmed so Path.Combine keeps the web root; a rooted
        // second argument would otherwise replace it.
        var fullPath = Path.GetFullPath(Path.Combine(webRootPath, targetFile.ServerFileRef.TrimStart('/', '\\')));
        // Appending the separator makes a sibling folder such as "wwwroot2" fail the prefix test
        // against "wwwroot", and a reference like "../x.docx" that resolves outside the root is
        // reported as not found.
        if (!fullPath.StartsWith(Path.GetFullPath(webRootPath) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new NotFoundException(nameof(TemplateFile), query.FileId);
        if (!File.Exists(fullPath))
            throw new NotFoundException(nameof(TemplateFile), query.FileId);

        string documentText;
        await using (var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            documentText = _docxParser.ExtractFullText(fs);
        }

        // A blank document returns an empty preview before any integration lookup, so no API key
        // is needed for it.
        if (string.IsNullOrWhiteSpace(documentText))
            return new NormalizePreviewResult { Mappings = [], TotalFound = 0 };

        // 4. Resolve AI provider + model + key
        var integration = await _unitOfWork.Integrations.GetByUserIdAsync(query.UserId, cancellationToken);
        // A missing integration, an empty setting or an unrecognised name falls back to Gemini;
        // the model likewise falls back to the catalog default for the chosen provider.
        var provider = Enum.TryParse<AiProvider>(integration?.PreferredAiProvider, out var p) ? p : AiProvider.Gemini;
        var model = !string.IsNullOrWhiteSpace(integration?.PreferredAiModel)
            ? integration.PreferredAiModel
            : AiModelCatalog.GetDefaultModel(provider);

        // Any provider other than OpenAI and Claude reads the Gemini key.
        var encryptedKey = provider switch
        {
            AiProvider.OpenAI => integration?.OpenAiApiKeyEnc,
            AiProvider.Claude => integration?.ClaudeApiKeyEnc,
            _ => integration?.GeminiApiKeyEnc
        };
        // A null key for the chosen provider is reported as a validation failure on AiApiKey
        // rather than as a server error.
        if (encryptedKey is null)
            throw new ValidationException(new[]
            {
                new ValidationFailure("AiApiKey", $"{provider} API key chưa được cấu hình. Vào Cài đặt để thêm API key.")
            });

        var apiKey = _encryptionService.Decrypt(encryptedKey);
        var aiService = _aiFactory.Resolve(provider);

        // 5. Call AI first — AI determines what is/isn't a field
        List<AiNormalizeSuggestion> aiSuggestions;
        try
        {
            aiSuggestions = await aiService.DetectPlaceholdersAsync(documentText, apiKey, model, cancellationToken);
        }
        catch (Exception ex)
        {
            // Any exception from the analyzer, cancellation included, is logged with the template
            // and provider and replaced by a generic InvalidOperationException.
            _logger.LogWarning(ex, "AI normalize detection failed for template {TemplateId} provider {Provider}",
                query.TemplateId, provider);
            throw new InvalidOperationException("AI phát hiện placeholder thất bại. Vui lòng thử lại sau.");
        }

        // 6. Compare AI suggestions vs existing TemplateFields
        var existingFields = template.TemplateFields.ToList();
        var seenCodes = new HashSet<string>();
        var mappings = new List<NormalizeMappingDto>();

        foreach (var suggestion in aiSuggestions)
        {
            // The first suggestion for a code wins: "Ten Cong Ty" and "ten_cong_ty" both become
            // "tencongty", so the later one is dropped.
            var normalizedCode = NormalizeForComparison(suggestion.FieldCode);

            // Deduplicate by normalized field code
            if (!seenCodes.Add(normalizedCode))
                continue;

            // Matching ignores underscores, spaces and case, so a saved key "SoHoaDon" marks the
            // suggestion "so_hoa_don" as AlreadyMapped.
            var exists = existingFields.Any(f =>
                NormalizeForComparison(f.FieldKey) == normalizedCode);

            var status = exists ? NormalizeStatus.AlreadyMapped : NormalizeStatus.NewPlaceholder;

            mappings.Add(new NormalizeMappingDto
            {
                OriginalText = suggestion.OriginalText,
                FieldCode = suggestion.FieldCode,
                Label = suggestion.Label,
                FieldType = suggestion.FieldType,
                Context = suggestion.Context,
                Status = status
            });
        }

        return new NormalizePreviewResult { Mappings = mappings, TotalFound = mappings.Count };
    }

    /// <summary>
    /// Normalize for comparison: strip underscores and spaces, then lowercase.
    /// "so_hoa_don" → "sohoadon", "SOHOADON" → "sohoadon" → MATCH
    /// "tencong_ty" → "tencongty", "TENCONGTY" → "tencongty" → MATCH
    /// "ti_le_tra_truoc" → "tiletratruoc", "TILETRATRUOC" → "tiletratruoc" → MATCH
    /// </summary>
    private static string NormalizeForComparison(string key)
        => key.Replace("_", "").Replace(" ", "").ToLowerInvariant();
}
