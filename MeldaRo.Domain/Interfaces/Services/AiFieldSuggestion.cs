/*
 * Immutable records carrying AI suggestions for fields and for normalizing original text, plus a
 * test result with an optional error.
 */
using MeldaRo.Domain.Enums;

namespace MeldaRo.Domain.Interfaces.Services;

public record AiFieldSuggestion(
    string FieldKey,
    string Label,
    string FieldType,
    bool IsRequired);

public record AiNormalizeSuggestion(
    string OriginalText,
    string FieldCode,
    string Label,
    string FieldType,
    string Context);

/// <summary>
/// ErrorMessage defaults to null, so a result can be built from Success alone.
/// </summary>
public record AiTestResult(bool Success, string? ErrorMessage = null);
