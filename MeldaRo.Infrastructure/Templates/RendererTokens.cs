using System.Net;
using System.Text.RegularExpressions;

namespace MeldaRo.Infrastructure.Templates;

/// <summary>
/// Text tokens injected around markers, highlights, paragraphs and tables so
/// the post-render HTML scan can identify exactly which spans to emit
/// (<c>sf-marker</c> for clickable markers, <c>sf-highlight</c> for
/// highlight containers, <c>sf-p</c>, <c>sf-td</c> and <c>sf-tbl</c> for
/// paragraph, table-cell and table wrappers).
/// </summary>
internal static class RendererTokens
{
    /// <summary>
    /// Scan <paramref name="html"/> for every injected token and
    /// replace each with the matching span/decoration.
    /// </summary>
    public static string ApplyPostPass(string html)
    {
        // Marker tokens are replaced first so that highlight bodies, matched later, already
        // contain the finished marker spans.
        html = TokenPattern.Replace(html, match =>
        {
            var paragraphIndex = match.Groups[1].Value;
            var occurrenceIndex = match.Groups[2].Value;
            var tokenText = match.Groups[3].Value;
            var labelHtml = match.Groups[4].Value;

            // Dot-notation keys join the root key and the rest of the path
            // with DotSentinel. Emit the dotted key and the root key as data
            // attributes.
            var sentinelAt = tokenText.IndexOf(DotSentinel, StringComparison.Ordinal);
            // The split uses the first DotSentinel only; the pattern allows one, so e.g. a__DOT__b
            // gives data-key "a.b" and data-root "a".
            if (sentinelAt >= 0)
            {
                var rootKey = tokenText[..sentinelAt];
                var restKey = tokenText[(sentinelAt + DotSentinel.Length)..];
                // WebUtility.HtmlEncode escapes &, <, >, ", ' for the
                // attribute values.
                var encodedDotted = WebUtility.HtmlEncode(rootKey + "." + restKey);
                var encodedRoot = WebUtility.HtmlEncode(rootKey);
                // Paragraph and occurrence values are digit-only by the pattern and need no encoding;
                // labelHtml is inserted as raw HTML.
                return $"<span class=\"sf-marker\" data-p=\"{paragraphIndex}\" data-oip=\"{occurrenceIndex}\" " +
                    $"data-key=\"{encodedDotted}\" data-root=\"{encodedRoot}\">{labelHtml}</span>";
            }

            // WebUtility.HtmlEncode escapes &, <, >, ", ' so the round-trip
            // through getAttribute returns the identical original key.
            return $"<span class=\"sf-marker\" data-p=\"{paragraphIndex}\" data-oip=\"{occurrenceIndex}\" " +
                $"data-key=\"{WebUtility.HtmlEncode(tokenText)}\">{labelHtml}</span>";
        });

        html = HighlightTokenPattern.Replace(html, match =>
        {
            var paragraphIndex = match.Groups[1].Value;
            var start = match.Groups[2].Value;
            var length = match.Groups[3].Value;
            var innerHtml = match.Groups[4].Value;
            // All three data values are digit-only by the pattern; innerHtml is passed through
            // as-is.
            return $"<span class=\"sf-highlight\" data-hl-p=\"{paragraphIndex}\" data-hl-s=\"{start}\" " +
                $"data-hl-l=\"{length}\">{innerHtml}</span>";
        });

        // Paragraph spans are emitted empty on purpose; the empty-span pass below has to keep
        // them.
        html = ParaTokenPattern.Replace(html,
            match => "<span class=\"sf-p\" data-p=\"" + match.Groups[1].Value + "\"></span>");

        // Same pattern as above for table cells. flagChar is E/M/U.
        html = TableCellTokenPattern.Replace(html, match =>
        {
            var tableOrdinal = match.Groups[1].Value;
            var rowOrdinal = match.Groups[2].Value;
            var cellOrdinal = match.Groups[3].Value;
            var flagChar = match.Groups[4].Value;
            return $"<span class=\"sf-td\" data-t=\"{tableOrdinal}\" data-r=\"{rowOrdinal}\" data-c=\"{cellOrdinal}\" data-f=\"{flagChar}\"></span>";
        });

        // Emits table-level span.
        html = TableLevelTokenPattern.Replace(html, match =>
        {
            var tableOrdinal = match.Groups[1].Value;
            var flagChar = match.Groups[2].Value;
            return $"<span class=\"sf-tbl\" data-t=\"{tableOrdinal}\" data-f=\"{flagChar}\"></span>";
        });

        // Remove every empty span except the sf-p, sf-td and sf-tbl
        // wrappers emitted above.
        html = EmptySpanPattern.Replace(html, match =>
        {
            // This runs last, so it also removes marker or highlight spans whose content is only
            // whitespace.
            var value = match.Value;
            if (value.Contains("class=\"sf-p\"", StringComparison.Ordinal))
            {
                return value;
            }
            if (value.Contains("class=\"sf-td\"", StringComparison.Ordinal))
            {
                return value;
            }
            if (value.Contains("class=\"sf-tbl\"", StringComparison.Ordinal))
            {
                return value;
            }
            return string.Empty;
        });

        return html;
    }

    /// <summary>
    /// True when the supplied text is marker-like (it starts with <c>{</c>
    /// or one of the token prefixes), so the cleanup pass should
    /// preserve the run.
    /// </summary>
    public static bool IsMarkerLikeRun(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        // A text that starts with TokParaStart also covers both table prefixes, since "__SFT_" and
        // "__SFTBL_" differ from it only later; each is still listed on its own.
        return text.StartsWith("{", StringComparison.Ordinal)
            || text.StartsWith(TokStart, StringComparison.Ordinal)
            || text.StartsWith(TokEnd, StringComparison.Ordinal)
            || text.StartsWith(TokHlStart, StringComparison.Ordinal)
            || text.StartsWith(TokHlEnd, StringComparison.Ordinal)
            || text.StartsWith(TokTableCellStart, StringComparison.Ordinal)
            || text.StartsWith(TokTableLevelStart, StringComparison.Ordinal)
            || text.StartsWith(TokParaStart, StringComparison.Ordinal);
    }

    /// <summary>
    /// Token layout: <c>{TokStart}{p}_{oip}_{key}{TokMid}{labelHtml}{TokEnd}</c>.
    /// The match must stop at the FIRST <see cref="TokEnd"/> after the
    /// start token, hence the lazy <c>(.*?)</c> body between separators, and
    /// the key at the first <see cref="TokMid"/>, hence the lazy key.
    /// </summary>
    public static readonly Regex TokenPattern = new(
        Regex.Escape(RendererTokens.TokStart) +
        @"(\d+)_(\d+)_([A-Za-z_][A-Za-z0-9_]*?(?:__DOT__[A-Za-z_][A-Za-z0-9_]*?)?)" +
        Regex.Escape(RendererTokens.TokMid) +
        "(.*?)" +
        Regex.Escape(RendererTokens.TokEnd),
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// Highlight-region token layout: <c>{TokHlStart}{p}_{start}_{len}{TokMid}{html}{TokHlEnd}</c>.
    /// The lazy body keeps the match anchored at the first
    /// <see cref="TokHlEnd"/> terminator after the <see cref="TokMid"/>
    /// separator. Runs after the marker-token pass so the emitted span's
    /// inner HTML is already fully resolved (including nested marker spans).
    /// </summary>
    public static readonly Regex HighlightTokenPattern = new(
        Regex.Escape(RendererTokens.TokHlStart) +
        @"(\d+)_(\d+)_(\d+)" +
        Regex.Escape(RendererTokens.TokMid) +
        "(.*?)" +
        Regex.Escape(RendererTokens.TokHlEnd),
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>
    /// TokParaEnd is "__", the same as the table end tokens; the digit-only group keeps the match
    /// from running into other tokens.
    /// </summary>
    public static readonly Regex ParaTokenPattern = new(
        Regex.Escape(RendererTokens.TokParaStart) + @"(\d+)" + Regex.Escape(RendererTokens.TokParaEnd),
        RegexOptions.Compiled);

    /// <summary>
    /// [^&gt;]* stops at the first '&gt;', so only spans with no nested tags and only whitespace
    /// inside are matched.
    /// </summary>
    public static readonly Regex EmptySpanPattern = new(
        @"<span[^>]*>\s*</span>",
        RegexOptions.Compiled);

    public static readonly Regex TableCellTokenPattern = new(
        Regex.Escape(RendererTokens.TokTableCellStart) + @"(\d+)_(\d+)_(\d+)_([EMU])" + Regex.Escape(RendererTokens.TokTableCellEnd),
        RegexOptions.Compiled);

    public static readonly Regex TableLevelTokenPattern = new(
        Regex.Escape(RendererTokens.TokTableLevelStart) + @"(\d+)_([EMU])" + Regex.Escape(RendererTokens.TokTableLevelEnd),
        RegexOptions.Compiled);

    /// <summary>
    /// TokEnd begins with "__SFM", sharing a prefix with TokStart, so the lazy body stops at the
    /// first end token and not at the next start token.
    /// </summary>
    public const string TokStart = "__SFMS_";
    public const string TokMid = "_MID_";
    public const string TokEnd = "__SFME__";
    // Highlight layout: TokHlStart + digits + '_' + digits + '_' + digits + TokMid + innerHtml + TokHlEnd
    public const string TokHlStart = "__SFHLS_";
    public const string TokHlEnd = "__SFHLE__";

    public const string TokParaStart = "__SFP_";
    public const string TokParaEnd = "__";

    // TokTableCellStart + digits + '_' + digits + '_' + digits + '_' + flag + '__'
    // flag is one of: E | M | U
    public const string TokTableCellStart = "__SFT_";
    public const string TokTableCellEnd = "__";

    // TokTableLevelStart + digits + '_' + flag + '__'
    public const string TokTableLevelStart = "__SFTBL_";
    public const string TokTableLevelEnd = "__";

    // Minimum number of characters a highlight region must contain.
    public const int MinHighlightChars = 2;

    /// <summary>
    /// Dotted keys can't carry a literal '.' inside a token, since the key group only allows
    /// letters, digits and underscores.
    /// </summary>
    public const string DotSentinel = "__DOT__";

}
