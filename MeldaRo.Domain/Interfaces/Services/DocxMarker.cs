using MeldaRo.Domain.Enums;

namespace MeldaRo.Domain.Interfaces.Services;

/// <summary>
/// A fully resolved marker that was embedded as a literal {{...}} token in the
/// DOCX source. These are already in canonical form, so no AI normalization is needed.
/// </summary>
public record DocxMarker(
    string FieldKey,
    FieldType? DetectedType,
    string? DefaultLabel = null,
    bool IsRepeatable = false,
    IReadOnlyList<string>? RepeaterColumns = null,
    string? RawText = null);

/// <summary>
/// An ambiguous candidate detected in the DOCX that needs AI normalization.
/// E.g. human text "Tên khách hàng / Họ tên đầy đủ" or a pattern like "..."
/// </summary>
public record DocxCandidate(
    string FieldKey,
    string RawText,
    MarkerKind Kind,
    int ParagraphIndex,
    int StartOffset,
    string SuggestedLabel);
