using System.Text.RegularExpressions;

namespace MeldaRo.Infrastructure.Templates;

/// <summary>Cú pháp marker hợp lệ dùng chung cho scanner/export (định nghĩa duy nhất).</summary>
internal static class MarkerSyntax
{
    // text | textarea | number | date | select | boolean | currency | repeat | fieldName | occurrence.variableName
    // Cho phép 1 hoặc 2 dấu ngoặc ({name} hoặc {{name}}) để tương thích template DOCX mẫu
    public const string Pattern =
        @"\{{1,2}(?:(text|textarea|number|date|select|boolean|currency|repeat):)?([a-zA-Z_][a-zA-Z0-9_]*)(?:\.([a-zA-Z_][a-zA-Z0-9_]*))?\}{1,2}";

    /// <summary>
    /// A single shared compiled instance; IgnoreCase lets the type prefix match in any case, and
    /// identifiers too, e.g. {{Date:DOB}}.
    /// </summary>
    public static readonly Regex Regex = new(Pattern,
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Pattern tìm vị trí (candidate) để tạo placeholder cho SelectionMarkerService
    public const string CandidateUnderscorePattern = @"_{3,}";
    /// <summary>
    /// Needs whitespace or start of line before the run and whitespace or end after it, so "....."
    /// inside a word or number does not match; "…" runs need at least 2.
    /// </summary>
    public const string CandidateDotlinePattern =
        @"(?:(?<=\s)|(?<=^))(?:\.{5,}|…{2,})(?=\s|$)";
    /// <summary>
    /// The inner text is 1 to 40 characters with no brackets or line breaks, so nested or
    /// multi-line brackets are never taken as one candidate.
    /// </summary>
    public const string CandidateBracketPattern = @"\[([^\[\]\r\n]{1,40})\]";
    /// <summary>
    /// Accepts the accented or plain letters, and needs at least 2 filler characters (underscore,
    /// space, dot or ellipsis) after each of the day, month and year words.
    /// </summary>
    public const string CandidateDateVnPattern =
        @"Ng(?:à|a)y\s*[_\s\.…]{2,}\s*th(?:á|a)ng\s*[_\s\.…]{2,}\s*n(?:ă|a)m\s*[_\s\.…]{2,}";

    public static readonly Regex CandidateUnderscoreRegex = new(CandidateUnderscorePattern, RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Multiline makes ^ and $ match at each line, so dot lines at line starts and line ends are
    /// found.
    /// </summary>
    public static readonly Regex CandidateDotlineRegex = new(CandidateDotlinePattern, RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    public static readonly Regex CandidateBracketRegex = new(CandidateBracketPattern, RegexOptions.Compiled | RegexOptions.CultureInvariant);
    public static readonly Regex CandidateDateVnRegex = new(CandidateDateVnPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
