namespace MeldaRo.Domain.Interfaces.Services;

/// <summary>One promoted candidate: a working key + its marker kind.</summary>
public record CandidatePromotion(
    string RawText,
    int ParagraphIndex,
    int StartOffset,
    string NewKey,
    Enums.MarkerKind Kind);
