/*
 * Abstracts one AI provider. Each implementation reports its AiProvider, and every call takes the
 * API key and an optional model id.
 */
using MeldaRo.Domain.Enums;

namespace MeldaRo.Domain.Interfaces.Services;

public interface IAiAnalyzerService
{
    AiProvider Provider { get; }
    /// <summary>
    /// Both analysis calls take the same plain text and return lists of suggestions.
    /// </summary>
    Task<List<AiFieldSuggestion>> SuggestFieldsAsync(string text, string apiKey, string? modelId, CancellationToken ct = default);
    Task<List<AiNormalizeSuggestion>> DetectPlaceholdersAsync(string text, string apiKey, string? modelId, CancellationToken ct = default);
    Task<AiTestResult> TestConnectionAsync(string apiKey, string? modelId, CancellationToken ct = default);
}
