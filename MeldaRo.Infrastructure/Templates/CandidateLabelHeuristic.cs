namespace MeldaRo.Infrastructure.Templates;

/// <summary>
/// Suggests a label for a fill-in blank from the text around it.
/// </summary>
internal static class CandidateLabelHeuristic
{
    private static readonly char[] SentenceBreaks = ['.', '!', '?', ';', '…', '\r', '\n', '\t', '\v'];

    /// <summary>
    /// The words before the blank, back to the last sentence or line break, with trailing ':' and
    /// spaces trimmed; null when nothing is left. "Họ và tên: ....." gives "Họ và tên".
    /// </summary>
    public static string? FromContextPrefix(string flat, int offset)
    {
        if (string.IsNullOrEmpty(flat) || offset <= 0) return null;
        var before = flat[..Math.Min(offset, flat.Length)];
        var start = before.LastIndexOfAny(SentenceBreaks) + 1;
        var label = before[start..].Trim().TrimEnd(':', '：', ' ').Trim();
        return label.Length == 0 ? null : label;
    }

    /// <summary>The same rule for the text before a highlighted span.</summary>
    public static string? FromHighlightContextPrefix(string flat, int offset) => FromContextPrefix(flat, offset);

    /// <summary>
    /// The trimmed text inside [..]; null when it is only blanks, dots or underscores.
    /// </summary>
    public static string? FromBracketContent(string inner)
    {
        var label = inner.Trim();
        return label.Trim('.', '…', '_', ' ').Length == 0 ? null : label;
    }
}
