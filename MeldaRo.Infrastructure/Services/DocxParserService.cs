using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using MeldaRo.Domain.Enums;
using MeldaRo.Domain.Interfaces.Services;
using MeldaRo.Infrastructure.Templates;

namespace MeldaRo.Infrastructure.Services;

public partial class DocxParserService : IDocxParserService
{
    /// <summary>
    /// Matches one or two braces on each side, so "{key}", "{{key}}" and even mismatched "{key}}"
    /// all count; the optional type prefix is group 1, the key group 2 and an optional ".column"
    /// suffix group 3.
    /// </summary>
    private static readonly Regex MarkerPattern = new(
        @"\{{1,2}(?:(text|textarea|number|date|select|boolean|currency|repeat):)?([a-zA-Z_][a-zA-Z0-9_]*)(?:\.([a-zA-Z_][a-zA-Z0-9_]*))?\}{1,2}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled
    );

    /// <summary>
    /// Returns each key once, in first-seen order across body, then headers, then footers; keys are
    /// compared and stored lower-case, so "{Name}" and "{name}" merge into one marker.
    /// </summary>
    public List<DocxMarker> ParseMarkers(Stream stream)
    {
        var results = new List<DocxMarker>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using var doc = WordprocessingDocument.Open(stream, false);
        var mainPart = doc.MainDocumentPart!;

        // Scan body
        foreach (var para in mainPart.Document.Body!.Descendants<Paragraph>())
        {
            // Runs are joined before matching because Word often splits one typed marker across
            // several runs, e.g. "{ho_" and "ten}".
            string text = string.Concat(para.Descendants<Text>().Select(t => t.Text));
            ExtractMarkers(text, seen, results);
        }

        // Scan headers
        foreach (var headerPart in mainPart.HeaderParts)
        {
            foreach (var para in headerPart.Header.Descendants<Paragraph>())
            {
                string text = string.Concat(para.Descendants<Text>().Select(t => t.Text));
                ExtractMarkers(text, seen, results);
            }
        }

        // Scan footers
        foreach (var footerPart in mainPart.FooterParts)
        {
            foreach (var para in footerPart.Footer.Descendants<Paragraph>())
            {
                string text = string.Concat(para.Descendants<Text>().Select(t => t.Text));
                ExtractMarkers(text, seen, results);
            }
        }

        return results;
    }

    /// <summary>
    /// The first occurrence of a key fixes its detected type; a later "{text:key}" after "{key}"
    /// does not change it. Only later repeater forms are merged in.
    /// </summary>
    private static void ExtractMarkers(string text, HashSet<string> seen, List<DocxMarker> results)
    {
        foreach (Match m in MarkerPattern.Matches(text))
        {
            string fieldKey       = m.Groups[2].Value.ToLowerInvariant();
            bool   isRepeaterMark = m.Groups[3].Success;          // {repeat.field}
            string? repeaterCol   = isRepeaterMark ? m.Groups[3].Value.ToLowerInvariant() : null;

            // Keys are lower-cased before this check, so the shared set dedupes case-insensitively
            // even though it is also built with an ignore-case comparer.
            if (seen.Add(fieldKey))
            {
                string? typeKeyword = m.Groups[1].Success ? m.Groups[1].Value.ToLowerInvariant() : null;
                FieldType? detectedType = typeKeyword switch
                {
                    "text"     => FieldType.Text,
                    "textarea" => FieldType.Textarea,
                    "number"   => FieldType.Number,
                    "date"     => FieldType.Date,
                    "select"   => FieldType.Select,
                    "boolean"  => FieldType.Boolean,
                    "currency" => FieldType.Currency,
                    "repeat"   => FieldType.Repeater,
                    _          => null,
                };

                // If this is a {repeat.col} occurrence, force Repeater and seed columns.
                List<string>? columns = null;
                // A ".col" suffix wins over any type prefix, so "{text:items.name}" still becomes
                // a Repeater with column "name".
                if (isRepeaterMark)
                {
                    detectedType = FieldType.Repeater;
                    columns = new List<string> { repeaterCol! };
                }

                results.Add(new DocxMarker(fieldKey, detectedType, null, isRepeaterMark, columns, null));
            }
            else if (isRepeaterMark)
            {
                // Already seen this repeater key — accumulate extra columns.
                var idx = results.FindIndex(r => string.Equals(r.FieldKey, fieldKey, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0)
                {
                    // A key first seen as a plain marker is upgraded to Repeater once a
                    // "{key.col}" form appears later.
                    var existing = results[idx];
                    var updated = existing.IsRepeatable
                        ? existing
                        : existing with
                        {
                            IsRepeatable  = true,
                            DetectedType  = FieldType.Repeater,
                        };
                    // The column list is copied rather than changed in place, because the record
                    // is replaced through a "with" expression.
                    var repeaterColumns = updated.RepeaterColumns is null
                        ? new List<string>()
                        : new List<string>(updated.RepeaterColumns);
                    // Column names are kept unique ignoring case, in first-seen order;
                    // "{items.Name}" after "{items.name}" adds nothing.
                    if (!repeaterColumns.Contains(repeaterCol!, StringComparer.OrdinalIgnoreCase))
                        repeaterColumns.Add(repeaterCol!);
                    results[idx] = updated with { RepeaterColumns = repeaterColumns };
                }
            }
        }
    }

    // ---------------------------------------------------------------
    // Humanize a raw key like "ho_ten" → "Ho ten"
    // ---------------------------------------------------------------
    internal static string Humanize(string key)
    {
        // Null and empty come back unchanged. An all-underscore key such as "__" splits to nothing
        // and is also returned as is.
        if (string.IsNullOrEmpty(key)) return key;
        // Replace underscores with spaces and capitalise first letter
        var words = key.Split('_', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return key;
        // Only the first letter is upper-cased; the rest keep their case, so "ho_TEN" becomes "Ho
        // TEN".
        words[0] = char.ToUpperInvariant(words[0][0]) + words[0][1..];
        return string.Join(' ', words);
    }

    // ---------------------------------------------------------------
    // Highlight-based field detection: every highlighted (or explicitly
    // coloured) span of runs is treated as a label, and the label becomes
    // the field key.
    // ---------------------------------------------------------------

    private static string BuildRunFlat(Run run)
    {
        // Iterate Descendants() in document order so the flat string lines up
        // with the offsets used by ParseHighlightedFields/RewriteHighlightsToMarkers.
        var sb = new StringBuilder();
        // Only text, tab and break elements add characters. Any other run content adds none, so
        // offsets count only these characters.
        foreach (var desc in run.Descendants())
        {
            switch (desc)
            {
                case Text t:
                    sb.Append(t.Text);
                    break;
                case TabChar:
                case PositionalTab:
                    sb.Append('\t');
                    break;
                case Break:
                case CarriageReturn:
                    sb.Append('\n');
                    break;
            }
        }
        return sb.ToString();
    }

    private static string BuildParagraphFlat(IEnumerable<Run> runs)
        => string.Concat(runs.Select(BuildRunFlat));

    /// <summary>
    /// Canonical string for a run's "highlight identity": "HL" for a highlight or a
    /// meaningful shading fill, "C:&lt;colour&gt;" for an explicit text colour, otherwise null.
    /// Two runs are merged into one label group only if they share the same non-null signature.
    /// </summary>
    private static string? StyleSignature(Run run)
    {
        // A highlight or a meaningful fill both map to the single signature "HL", so a highlighted
        // run and a shaded run next to it form one group.
        var rPr = run.RunProperties;
        if (rPr is null) return null;
        var hl     = rPr.Highlight?.Val;
        var hasHl  = hl is not null && hl.Value != HighlightColorValues.None;
        var fill   = rPr.Shading?.Fill?.Value;
        var hasSh  = IsMeaningfulShadingFill(fill);
        if (hasHl || hasSh) return "HL";
        var c = rPr.Color?.Val?.Value;
        // The colour is upper-cased so "ff0000" and "FF0000" give the same signature and stay in
        // one group.
        return IsExplicitColor(c) ? "C:" + c!.ToUpperInvariant() : null;
    }

    // Pure shading `<w:shd w:fill="XXXXXX"/>`. fill="auto", white and black are
    // excluded: in Word-edited documents they signal "not highlighted".
    private static bool IsMeaningfulShadingFill(string? fill)
        => !string.IsNullOrWhiteSpace(fill)
           && !fill.Equals("auto", StringComparison.OrdinalIgnoreCase)
           && !fill.TrimStart('#').Equals("FFFFFF", StringComparison.OrdinalIgnoreCase)
           && !fill.TrimStart('#').Equals("000000", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A maximal run of consecutive runs sharing the same non-null <see cref="StyleSignature"/>
    /// — i.e. one "labelish" span in template terms, e.g. an entire yellow card title.
    /// </summary>
    private readonly record struct LabelGroup(
        IReadOnlyList<Run> Runs,
        int GroupStartOffset,   // group's first-char offset within paragraphFlatText
        string RawContent);
    /// <summary>
    /// Walks <paramref name="para"/>'s direct-child runs and yields maximal sequential
    /// groups whose <see cref="StyleSignature"/> matches. Hyperlink-wrapped runs are
    /// not direct children and are therefore skipped.
    /// </summary>
    private static List<LabelGroup> EnumerateLabelGroups(Paragraph para)
    {
        var result = new List<LabelGroup>();
        // Only direct child runs are read, so runs inside hyperlinks or other wrappers split
        // nothing and are never part of a group.
        var runs = para.Elements<Run>().ToList();

        var current = new List<Run>();
        var currentText = new StringBuilder();
        string? currentSig = null;
        int offset = 0;
        // offset counts flat characters of every run seen so far, styled or not, so
        // groupStartOffset lines up with BuildParagraphFlat of the same runs.
        int groupStartOffset = 0;

        void Flush()
        {
            if (current.Count > 0)
            {
                // Groups that are only whitespace are dropped. Their runs still moved offset
                // forward, so later offsets stay aligned.
                var raw = currentText.ToString().Trim();
                if (!string.IsNullOrEmpty(raw))
                    result.Add(new LabelGroup(current.ToArray(), groupStartOffset, raw));
            }
            // New lists are made instead of clearing the old ones, because the group just added
            // keeps the array copied from them.
            current = new List<Run>();
            currentText = new StringBuilder();
            currentSig = null;
        }

        foreach (var run in runs)
        {
            var sig = StyleSignature(run);
            var rawRun = BuildRunFlat(run);
            if (sig is null)
            {
                Flush();
                offset += rawRun.Length;
                continue;
            }
            if (currentSig is null)
            {
                currentSig = sig;
                groupStartOffset = offset;
                current.Add(run);
                currentText.Append(rawRun);
            }
            else if (sig == currentSig)
            {
                current.Add(run);
                currentText.Append(rawRun);
            }
            else
            {
                Flush();
                currentSig = sig;
                groupStartOffset = offset;
                current.Add(run);
                currentText.Append(rawRun);
            }
            // The offset moves only after the group start is recorded, so the start is the first
            // character of the run that opened the group.
            offset += rawRun.Length;
        }
        Flush();
        return result;
    }

    public List<DocxMarker> ParseHighlightedFields(Stream stream)
    {
        var results = new List<DocxMarker>();
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using var doc = WordprocessingDocument.Open(stream, false);
        var mainPart = doc.MainDocumentPart!;

        foreach (var para in mainPart.Document.Body!.Descendants<Paragraph>())
        {
            // Table paragraphs in the body are skipped here and left to table-repeater detection;
            // headers and footers are scanned even inside tables.
            if (para.Ancestors<Table>().Any()) continue;
            ExtractLabelGroups(para, seenKeys, results);
        }

        foreach (var hp in mainPart.HeaderParts)
            foreach (var para in hp.Header.Descendants<Paragraph>())
                ExtractLabelGroups(para, seenKeys, results);

        foreach (var fp in mainPart.FooterParts)
            foreach (var para in fp.Footer.Descendants<Paragraph>())
                ExtractLabelGroups(para, seenKeys, results);

        return results;
    }

    private static void ExtractLabelGroups(Paragraph para, HashSet<string> seen, List<DocxMarker> results)
    {
        var paragraphFlatText = BuildParagraphFlat(para.Elements<Run>());
        foreach (var group in EnumerateLabelGroups(para))
        {
            var raw = group.RawContent;
            // A group that is already a whole "{...}" marker is skipped, so a second pass does not
            // turn "{name}" into another key.
            if (raw.StartsWith('{') && raw.EndsWith('}')) continue;

            var (fieldKey, suggestedLabel) = ComputeHighlightField(
                paragraphFlatText, group.GroupStartOffset, raw);

            // Two labels that give the same key keep only the first one; the later one is not
            // reported.
            if (!seen.Add(fieldKey)) continue;

            results.Add(new DocxMarker(fieldKey, null, suggestedLabel, false, null, raw));
        }
    }

    public List<DocxMarker> ParseColoredTextFields(Stream stream)
    {
        // Coloured-text detection is disabled; always returns an empty list.
        return new List<DocxMarker>();
    }

    private static bool IsExplicitColor(string? val)
    {
        if (string.IsNullOrWhiteSpace(val)) return false;
        if (val.Equals("auto", StringComparison.OrdinalIgnoreCase)) return false;   // "auto" = no color overlay
        // The leading "#" is removed after upper-casing, so "#000000" and "000000" are both
        // treated as black.
        var u = val.ToUpperInvariant().TrimStart('#');
        // Black variants count as uncoloured text.
        if (u == "000000" || u == "000" || u == "1F1F1F" || u == "0D0D0D") return false;
        return true;
    }

    public string ExtractFullText(Stream docxStream)
    {
        using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(docxStream, false);
        var mainPart = doc.MainDocumentPart!;
        var sb = new System.Text.StringBuilder();

        foreach (var paragraph in mainPart.Document.Body!.Descendants<Paragraph>())
        {
            var text = string.Concat(paragraph.Descendants<Text>().Select(t => t.Text));
            if (!string.IsNullOrWhiteSpace(text))
                sb.AppendLine(text);
        }

        // Also headers and footers
        foreach (var headerPart in mainPart.HeaderParts)
        {
            foreach (var paragraph in headerPart.Header.Descendants<Paragraph>())
            {
                var text = string.Concat(paragraph.Descendants<Text>().Select(t => t.Text));
                if (!string.IsNullOrWhiteSpace(text))
                    sb.AppendLine(text);
            }
        }

        foreach (var footerPart in mainPart.FooterParts)
        {
            foreach (var paragraph in footerPart.Footer.Descendants<Paragraph>())
            {
                var text = string.Concat(paragraph.Descendants<Text>().Select(t => t.Text));
                if (!string.IsNullOrWhiteSpace(text))
                    sb.AppendLine(text);
            }
        }

        return sb.ToString();
    }

    internal static string ToSnakeCase(string label)
    {
        // Đ/đ are precomposed codepoints with no NFD decomposition, so they'd
        // otherwise be stripped by the non-ASCII filter below.
        label = label.Replace('đ', 'd').Replace('Đ', 'D');
        // FormD splits accented letters into a base letter plus combining marks, which the loop
        // then drops; for example "Họ tên" becomes "ho_ten".
        var normalized = label.Normalize(NormalizationForm.FormD);
        var stripped = new System.Text.StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
                stripped.Append(ch);
        }
        string key = stripped.ToString().ToLowerInvariant()
            .Replace(' ', '_')
            .Replace('-', '_')
            .Replace('.', '_');
        // Every remaining run of non [a-z0-9] characters collapses to one "_", and edge
        // underscores are trimmed, so a label made only of symbols gives "".
        return Regex.Replace(NonWordPattern.Replace(key, "_"), @"_+", "_").Trim('_');
    }

    private static readonly Regex NonWordPattern = new(@"[^a-z0-9]+", RegexOptions.Compiled);

    /// <summary>
    /// Returns the final fieldKey (with "f_" prefix when it starts with a digit,
    /// "field" when empty) and the suggestedLabel for a highlighted label group —
    /// used both as the literal {key} text in RewriteHighlightsToMarkers and as the
    /// field key reported by ParseHighlightedFields.
    /// </summary>
    internal static (string FieldKey, string SuggestedLabel) ComputeHighlightField(
        string paragraphFlatText, int groupStartOffset, string rawContent)
    {
        var contextPrefix = Templates.CandidateLabelHeuristic.FromHighlightContextPrefix(paragraphFlatText, groupStartOffset);
        // Words just before the highlight in the paragraph are used as the label when found;
        // otherwise the highlighted text itself is.
        var suggestedLabel = !string.IsNullOrEmpty(contextPrefix) ? contextPrefix : rawContent;
        var fieldKey = ToSnakeCase(suggestedLabel);
        // A key is never empty and never starts with a digit: a label "2024" becomes "f_2024", and
        // one with no letters or digits becomes "field".
        if (string.IsNullOrEmpty(fieldKey))
            fieldKey = "field";
        else if (char.IsDigit(fieldKey[0]))
            fieldKey = "f_" + fieldKey;
        return (fieldKey, suggestedLabel);
    }

    // ---------------------------------------------------------------
    // Write back `{key}` markers into the .docx in place of highlighted labels.
    // ---------------------------------------------------------------
    public void RewriteHighlightsToMarkers(string path)
    {
        if (!System.IO.File.Exists(path)) return;

        using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(path, true);
        var mainPart = doc.MainDocumentPart!;
        // The null check never fires, because the line above already asserts non-null, so a file
        // without a main part fails on the line below.
        if (mainPart is null) return;

        var parts = new List<DocumentFormat.OpenXml.OpenXmlElement> { mainPart.Document.Body! };
        foreach (var hp in mainPart.HeaderParts) parts.Add(hp.Header);
        foreach (var fp in mainPart.FooterParts) parts.Add(fp.Footer);

        foreach (var root in parts)
        {
            foreach (var para in root.Descendants<Paragraph>().ToList())
            {
                // Body table paragraphs are skipped here just as in ParseHighlightedFields, and
                // header and footer tables are rewritten, so every key written matches one that
                // was reported.
                if (root is Body && para.Ancestors<Table>().Any()) continue; // body table paragraphs are left untouched
                RewriteParagraphLabels(para);
            }
        }
        doc.Save();
    }

    private static void RewriteParagraphLabels(Paragraph para)
    {
        var runs = para.Elements<Run>().ToList();
        if (runs.Count == 0) return;

        // The flat text is built once, before any edits, so the offsets from EnumerateLabelGroups
        // still line up after earlier groups are rewritten.
        var paragraphFlatText = BuildParagraphFlat(runs);

        // Snapshot every group up front via the same enumerator the parse pass uses,
        // so rewriting one group cannot change the signatures of a pending group.
        foreach (var group in EnumerateLabelGroups(para))
        {
            var raw = group.RawContent;
            if (raw.StartsWith('{') && raw.EndsWith('}')) continue;

            var (fieldKey, _) = ComputeHighlightField(paragraphFlatText, group.GroupStartOffset, raw);

            var groupRuns = group.Runs;

            // Preserve any original leading/trailing whitespace around the label text
            // so the surrounding prose's spacing is unchanged; add a space when the
            // marker would otherwise touch an adjacent letter.
            var groupTextForSplit = string.Concat(
                groupRuns.SelectMany(r => r.Descendants<Text>()).Select(t => t.Text));
            // Whitespace is measured on the joined Text values only; tabs and breaks in the group
            // are not included.
            string prefixWs = groupTextForSplit[..(groupTextForSplit.Length - groupTextForSplit.TrimStart().Length)];
            string suffixWs = groupTextForSplit[groupTextForSplit.TrimEnd().Length..];
            // A space is added only when a letter touches the label directly, e.g. "Ông[Tên]ký"
            // becomes "Ông {ten} ký".
            if (suffixWs.Length == 0 && char.IsLetter(FirstCharAfter(groupRuns)))
                suffixWs = " ";
            if (prefixWs.Length == 0 && char.IsLetter(LastCharBefore(groupRuns)))
                prefixWs = " ";

            var target = groupRuns[0];
            foreach (var t in target.Descendants<Text>().ToList())
                t.Remove();
            // Preserve space is needed, or Word drops the leading and trailing spaces kept above.
            target.AppendChild(new Text(prefixWs + "{" + fieldKey + "}" + suffixWs)
                { Space = SpaceProcessingModeValues.Preserve });

            for (int i = 1; i < groupRuns.Count; i++)
            {
                // Later runs keep their elements and properties but show no text; their tabs and
                // breaks stay in place.
                foreach (var t in groupRuns[i].Descendants<Text>())
                    t.Text = string.Empty;
            }

            // Clear highlight/shading/explicit-colour on every group run so the whole
            // label group reads as a single neutral marker.
            foreach (var run in groupRuns)
            {
                var rPr = run.RunProperties;
                if (rPr is null) continue;
                rPr.Highlight?.Remove();
                rPr.Shading?.Remove();
                var existingColor = rPr.Color?.Val?.Value;
                // An explicit colour is reset to "auto" rather than removed, and black is left
                // alone, so no "HL" or "C:" signature remains after the rewrite.
                if (IsExplicitColor(existingColor))
                    rPr.Color!.Val = new StringValue("auto");
            }
        }
    }

    /// <summary>
    /// First non-empty character of the first run that follows
    /// <paramref name="group"/>'s last run (within the same parent), or '\0' if
    /// the group ends its line. Used to decide whether the label should be
    /// hoisted with a trailing space before the next prose letter.
    /// </summary>
    private static char FirstCharAfter(IReadOnlyList<Run> group)
    {
        // Non-run siblings such as bookmarks or hyperlinks are stepped over. Runs with no text are
        // skipped until one has a character.
        OpenXmlElement? sib = group[^1].NextSibling();
        while (sib is not null)
        {
            if (sib is Run nextRun)
            {
                foreach (var t in nextRun.Descendants<Text>())
                    if (t.Text.Length > 0) return t.Text[0];
            }
            sib = sib.NextSibling();
        }
        return '\0';
    }

    /// <summary>
    /// Last non-empty character of the run that precedes <paramref name="group"/>'s
    /// first run (within the same parent), or '\0' if the group starts its line.
    /// </summary>
    private static char LastCharBefore(IReadOnlyList<Run> group)
    {
        OpenXmlElement? sib = group[0].PreviousSibling();
        while (sib is not null)
        {
            if (sib is Run prevRun)
            {
                var prevText = string.Concat(prevRun.Descendants<Text>().Select(t => t.Text));
                if (prevText.Length > 0) return prevText[^1];
            }
            sib = sib.PreviousSibling();
        }
        return '\0';
    }

    public void RenameMarkerKey(string path, string oldKey, string newKey)
    {
        // Blank keys, a key equal to the old one, and a missing file all do nothing; a change only
        // in case still runs.
        if (string.IsNullOrWhiteSpace(oldKey) || string.IsNullOrWhiteSpace(newKey)
            || string.Equals(oldKey, newKey, StringComparison.Ordinal)
            || !System.IO.File.Exists(path))
            return;

        // Capture type prefix ({text:key}) and the optional .suffix ({key.col})
        // so the rename preserves both instead of splitting the marker.
        var keyPattern = new Regex(
            @"(\{{1,2})(?:(text|textarea|number|date|select|boolean|currency|repeat):)?(" + Regex.Escape(oldKey) + @")((?:\.[a-zA-Z_][a-zA-Z0-9_]*)?)(\}{1,2})",
            RegexOptions.IgnoreCase);

        using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(path, true);
        var mainPart = doc.MainDocumentPart!;
        if (mainPart is null) return;

        var parts = new List<OpenXmlElement> { mainPart.Document.Body! };
        foreach (var hp in mainPart.HeaderParts) parts.Add(hp.Header);
        foreach (var fp in mainPart.FooterParts) parts.Add(fp.Footer);

        foreach (var root in parts)
        {
            // Each Text element is rewritten on its own, so a marker split across runs is not
            // renamed.
            foreach (var t in root.Descendants<Text>().ToList())
            {
                if (string.IsNullOrEmpty(t.Text) || !t.Text.Contains('{')) continue;
                string newText = keyPattern.Replace(t.Text,
                    m => $"{m.Groups[1].Value}{(m.Groups[2].Success ? m.Groups[2].Value + ":" : string.Empty)}{newKey}{m.Groups[4].Value}{m.Groups[5].Value}");
                if (newText == t.Text) continue;
                t.Text = newText;
                t.Space = SpaceProcessingModeValues.Preserve;
            }
        }
        doc.Save();
    }

    // ---------------------------------------------------------------
    // Automatic variable candidate detection (underlines / dotted lines /
    // Vietnamese date placeholders / brackets). Spans already covered by a
    // {marker} are never reported.
    // ---------------------------------------------------------------
    public List<DocxCandidate> ParseCandidates(Stream stream)
    {
        var candidates = new List<DocxCandidate>();

        using var doc = WordprocessingDocument.Open(stream, false);
        var mainPart = doc.MainDocumentPart!;
        var usedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int paraIdx = 0;

        // Iterate every paragraph in document order (body + headers + footers);
        // paraIdx is the global paragraph index each candidate is anchored to.
        var allParas = new List<Paragraph>();
        allParas.AddRange(mainPart.Document.Body!.Descendants<Paragraph>());
        foreach (var hp in mainPart.HeaderParts)
            allParas.AddRange(hp.Header.Descendants<Paragraph>());
        foreach (var fp in mainPart.FooterParts)
            allParas.AddRange(fp.Footer.Descendants<Paragraph>());

        foreach (var para in allParas)
        {
            // Offsets here are over Text values only, with no tabs or breaks, so they differ from
            // the highlight offsets for the same paragraph.
            string flatText = string.Concat(para.Descendants<Text>().Select(t => t.Text));
            if (string.IsNullOrEmpty(flatText))
            {
                // paraIdx also counts empty paragraphs, so every candidate index matches the
                // paragraph's place in allParas.
                paraIdx++;
                continue;
            }

            // Collect already-consumed ranges (filled {markers}) so candidate
            // detection never double-reports the same span.
            var confirmedRanges = new List<(int Start, int End)>();
            foreach (Match m in MarkerPattern.Matches(flatText))
                confirmedRanges.Add((m.Index, m.Index + m.Length));

            CollectCandidates(flatText, paraIdx, confirmedRanges, candidates, usedKeys);

            paraIdx++;
        }

        return candidates;
    }

    /// <summary>
    /// Scans <paramref name="flatText"/> for Vietnamese date placeholders, underscore
    /// runs, dotted lines and bracketed placeholders, and adds a <see cref="DocxCandidate"/>
    /// for each match that doesn't overlap an already-claimed range. Date matches are
    /// checked against <paramref name="confirmedRanges"/> only and then claimed, so the
    /// later passes never report the same span again.
    /// </summary>
    private static void CollectCandidates(
        string flatText,
        int paraIdx,
        List<(int Start, int End)> confirmedRanges,
        List<DocxCandidate> results,
        HashSet<string> usedKeys)
    {
        var allRanges = new List<(int Start, int End)>(confirmedRanges);

        void ProcessPattern(Regex regex, MarkerKind kind, List<(int Start, int End)> ranges, string? fallbackLabel = null)
        {
            foreach (Match m in regex.Matches(flatText))
            {
                // Each pass checks the list it was given; dates are checked only against typed
                // markers, so a date span is never dropped because of another candidate.
                if (IsOverlapping(m.Index, m.Index + m.Length, ranges))
                    continue;    // span already claimed

                string? suggestedLabel = MeldaRo.Infrastructure.Templates.CandidateLabelHeuristic.FromContextPrefix(flatText, m.Index) ?? fallbackLabel;

                string key = BuildCandidateKey(suggestedLabel, paraIdx, m.Index, usedKeys);
                results.Add(new DocxCandidate(key, m.Value, kind, paraIdx, m.Index, suggestedLabel));

                // Date matches claim their span so later passes skip it.
                if (kind == MarkerKind.DateVnComposite)
                    allRanges.Add((m.Index, m.Index + m.Length));
            }
        }

        // Date placeholders must run first, so the blanks inside them are claimed before the
        // underscore and dotline passes see them.
        ProcessPattern(MeldaRo.Infrastructure.Templates.MarkerSyntax.CandidateDateVnRegex, MarkerKind.DateVnComposite, confirmedRanges, "Ngày tháng năm");
        ProcessPattern(MeldaRo.Infrastructure.Templates.MarkerSyntax.CandidateUnderscoreRegex, MarkerKind.Underline, allRanges);
        ProcessPattern(MeldaRo.Infrastructure.Templates.MarkerSyntax.CandidateDotlineRegex, MarkerKind.Dotline, allRanges);
        foreach (Match m in MeldaRo.Infrastructure.Templates.MarkerSyntax.CandidateBracketRegex.Matches(flatText))
        {
            if (IsOverlapping(m.Index, m.Index + m.Length, allRanges))
                continue;

            string? suggestedLabel = MeldaRo.Infrastructure.Templates.CandidateLabelHeuristic.FromBracketContent(m.Groups[1].Value);

            string key = BuildCandidateKey(suggestedLabel, paraIdx, m.Index, usedKeys);
            results.Add(new DocxCandidate(key, m.Value, MarkerKind.Bracket, paraIdx, m.Index, suggestedLabel));
        }
    }

    /// <summary>True when [start, end) intersects any range in <paramref name="ranges"/>.</summary>
    private static bool IsOverlapping(int start, int end, List<(int Start, int End)> ranges)
    {
        foreach (var (rangeStart, rangeEnd) in ranges)
            if (start < rangeEnd && end > rangeStart)
                return true;
        return false;
    }

    /// <summary>
    /// Builds a candidate key: the snake_case of the suggested label when it is
    /// still unused, otherwise <c>auto_p{paragraphIdx}_{startOffset}</c>, which is
    /// unique within a single scan.
    /// </summary>
    private static string BuildCandidateKey(
        string? suggestedLabel, int paraIdx, int startOffset, HashSet<string> usedKeys)
    {
        // Paragraph and offset make the fallback unique within one scan; it is added to usedKeys
        // so a later label cannot take it.
        var fallback = $"auto_p{paraIdx}_{startOffset}";
        if (!string.IsNullOrEmpty(suggestedLabel))
        {
            var labelKey = ToSnakeCase(suggestedLabel);
            // A label already used falls back to "auto_p3_12" and so on, not to a numbered suffix.
            if (!string.IsNullOrEmpty(labelKey) && usedKeys.Add(labelKey))
                return labelKey;
        }
        usedKeys.Add(fallback);
        return fallback;
    }

    // ---------------------------------------------------------------
    // Table-repeater detection: a top-level body table classified with flag
    // 'E' and at least two rows. The data row is the first row after the
    // header that carries a highlighted run (row 1 if none does); columns
    // are named from the header row's cells.
    // ---------------------------------------------------------------
    public IReadOnlyList<DetectedRepeaterTable> DetectRepeaterTables(
        Stream stream,
        ISet<string> takenKeys)
    {
        using var doc = WordprocessingDocument.Open(stream, false);
        var allTables = OpenXmlDocxEnumerator.Tables(doc);
        var results = new List<DetectedRepeaterTable>();

        for (int i = 0; i < allTables.Count; i++)
        {
            var table = allTables[i];

            // Body tables only, and no nested tables.
            if (!OpenXmlTableEligibilityHelper.IsBodyTable(table)) continue;
            if (table.Ancestors<Table>().Any()) continue;

            // Purpose gate — only flag 'E' tables are repeaters.
            var flag = OpenXmlTableEligibilityHelper.ComputeFlag(table);
            // Tables are checked in order: body, top-level, flag 'E', then two or more rows, so a
            // one-row table is never a repeater.
            if (flag != 'E') continue;

            var rows = table.Elements<TableRow>().ToList();
            if (rows.Count < 2) continue;

            // Data-row probe — first row (starting at row 1) whose cells carry a
            // highlighted run.
            int dataRowIndex = -1;
            for (int r = 1; r < rows.Count; r++)
            {
                if (RowHasHighlightedRun(rows[r])) { dataRowIndex = r; break; }
            }
            // Fall back to row 1 if no data row qualifies.
            if (dataRowIndex < 0) dataRowIndex = 1;

            var headerCellList = rows[0].Elements<TableCell>().ToList();
            if (headerCellList.Count == 0) continue;

            var columns = BuildColumnsFromHeader(headerCellList);
            // Each table takes a key from the caller's shared set: "bang", then "bang_2", and so
            // on; the set is changed here.
            var key = AllocateUniqueKey("bang", takenKeys);

            results.Add(new DetectedRepeaterTable(i, dataRowIndex, key, columns));
        }

        return results;
    }

    /// <summary>True when any run in <paramref name="row"/> carries a highlight
    /// or sits in a cell whose own shading fill is meaningful.</summary>
    private static bool RowHasHighlightedRun(TableRow row)
    {
        foreach (var run in row.Descendants<Run>())
        {
            var hl = run.RunProperties?.Highlight?.Val;
            if (hl is not null && hl.Value != HighlightColorValues.None)
                return true;
            if (run.Ancestors<TableCell>().FirstOrDefault() is TableCell cell
                && IsMeaningfulShadingFill(cell.TableCellProperties?.Shading?.Fill?.Value))
                return true;
        }
        return false;
    }

    private static IReadOnlyList<DetectedRepeaterColumn> BuildColumnsFromHeader(
        IReadOnlyList<TableCell> headerCells)
    {
        var columns = new List<DetectedRepeaterColumn>(headerCells.Count);
        // One key pool for all columns of the table, so every column key is unique.
        var usedColKeys = new System.Collections.Generic.HashSet<string>(
            StringComparer.OrdinalIgnoreCase);

        for (int c = 0; c < headerCells.Count; c++)
        {
            string rawLabel = GetCellFlatText(headerCells[c]);
            // Word control characters such as form feed, vertical tab and the cell marker are
            // trimmed before normal whitespace.
            string label = rawLabel.Trim('\u000C', '\r', '\n', '\u000B', '\u0007').Trim();
            if (string.IsNullOrWhiteSpace(label)) label = $"Cột {c + 1}";

            string baseKey = ToSnakeCase(label);
            if (string.IsNullOrEmpty(baseKey)) baseKey = $"col_{c + 1}";
            else if (char.IsDigit(baseKey[0])) baseKey = "col_" + baseKey;

            string finalKey = AllocateUniqueKey(baseKey, usedColKeys);

            // ColumnIndex = c, the physical index in the header row.
            columns.Add(new DetectedRepeaterColumn(c, finalKey, label));
        }
        return columns;
    }

    private static string GetCellFlatText(TableCell cell)
    {
        return string.Join("\r", cell.Descendants<Paragraph>()
                                    .Select(p => string.Concat(p.Descendants<Text>().Select(t => t.Text))));
    }

    /// <summary>Appends _2, _3, ... against the shared <paramref name="taken"/>
    /// key pool until <paramref name="baseKey"/> is unique; returns whichever
    /// candidate was actually claimed.</summary>
    private static string AllocateUniqueKey(string baseKey, System.Collections.Generic.ISet<string> taken)
    {
        // ISet.Add returns false when the key is present, so the first free suffix wins: "x" taken
        // gives "x_2", then "x_3".
        if (taken.Add(baseKey)) return baseKey;
        int n = 2;
        while (true)
        {
            var candidate = $"{baseKey}_{n}";
            if (taken.Add(candidate)) return candidate;
            n++;
        }
    }

    /// <summary>
    /// Copies the source .docx once to <c>{webRoot}/originals/{templateId}/{fileId}.docx</c>
    /// (an existing copy is kept) and returns its relative URL. {webRoot} is derived from
    /// <paramref name="sourcePath"/>.
    /// </summary>
    public string BackupOriginal(string sourcePath, Guid templateId, Guid fileId)
    {
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("Source .docx not found for backup.", sourcePath);

        var webRoot = ResolveWebRoot(sourcePath);
        var dir = Path.Combine(webRoot, "originals", templateId.ToString());
        Directory.CreateDirectory(dir);
        var dest = Path.Combine(dir, $"{fileId}.docx");
        if (!File.Exists(dest))
            File.Copy(sourcePath, dest);
        return $"/originals/{templateId}/{fileId}.docx";
    }

    /// <summary>
    /// For "/a/wwwroot/uploads/t/f.docx" this returns "/a/wwwroot"; a file only one level deep
    /// falls back to the directory's parent.
    /// </summary>
    private static string ResolveWebRoot(string sourcePath)
    {
        // Two levels above the source file's directory; falls back to the
        // directory's parent when that yields nothing.
        var dir = Path.GetDirectoryName(sourcePath) ?? string.Empty;
        var parent = Path.GetDirectoryName(dir) ?? string.Empty;
        var grandparent = Path.GetDirectoryName(parent) ?? string.Empty;
        if (!string.IsNullOrEmpty(grandparent)) return grandparent;
        return Path.GetDirectoryName(dir) ?? dir;
    }
}
