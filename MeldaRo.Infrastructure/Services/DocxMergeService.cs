/*
 * Fills a Word (.docx) template from a dictionary of values and returns the merged bytes, and
 * passes PDF conversion and document joining to injected services. Merge works on an in-memory
 * copy. For the body and for each header and footer, it first clones table rows that hold
 * {{root.field}} markers once per array element. It then replaces {key} or {{prefix:key}} markers
 * paragraph by paragraph, and finally swaps highlighted label text for values. Array values become
 * several lines: they are joined with the record-separator character and later split into line
 * breaks, or, in a numbered or bulleted paragraph, spread over cloned paragraphs. Replacement
 * works run by run to keep formatting, and rewrites the whole paragraph's text into its first text
 * element only when no single run changed.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Infrastructure.Services;

/// <summary>
/// Merges docx templates by replacing {{fieldKey}} markers in paragraphs.
/// Array values are written one item per line; inside a bulleted/numbered paragraph
/// each item gets its own cloned paragraph.
/// Repeat rows: a table row containing {{root.field}} is cloned per array element.
/// PDF conversion and document combination are delegated to single-responsibility
/// services; this class retains docx merge + highlighted label replacement.
/// </summary>
public class DocxMergeService : IDocxMergeService
{
    /// <summary>
    /// Accepts one or two braces on each side, so {name}, {{name}} and {{datevn:name}} all match.
    /// Group 1 is the optional prefix before the colon and group 2 is the key. A dotted marker such
    /// as {{items.name}} never matches here, because a '.' cannot follow the identifier.
    /// </summary>
    private static readonly Regex MarkerPattern = new(@"\{{1,2}(?:([a-zA-Z_][a-zA-Z0-9_]*):)?([a-zA-Z_][a-zA-Z0-9_]*)\}{1,2}", RegexOptions.Compiled);
    /// <summary>
    /// Matches {{root.field}} markers used by repeat rows. Group 1 is the array key in the values
    /// dictionary and group 2 is the property read from each element.
    /// </summary>
    private static readonly Regex DottedMarkerPattern = new(@"\{{1,2}([a-zA-Z_][a-zA-Z0-9_]*)\.([a-zA-Z_][a-zA-Z0-9_]*)\}{1,2}", RegexOptions.Compiled);
    /// <summary>
    /// A single letter or digit in any script. PadAroundMatch uses it to decide whether text
    /// touching a marker is glued to it.
    /// </summary>
    private static readonly Regex WordCharRegex = new(@"[\p{L}\p{N}]", RegexOptions.Compiled);

    // Đánh dấu phân tách giữa các giá trị trong danh sách – bước bảo toàn định dạng trong MergeParagraph/ApplyMarkerValueToParagraph.
    private const string LineSeparator = "\x1E";

    /// <summary>
    /// Both collaborators are only forwarded to; this class never calls them from Merge.
    /// </summary>
    private readonly IPdfConverter _pdfConverter;
    private readonly IDocumentCombiner _documentCombiner;

    /// <summary>
    /// Null collaborators are rejected here, so the forwarding methods below can call them without
    /// checks.
    /// </summary>
    public DocxMergeService(IPdfConverter pdfConverter, IDocumentCombiner documentCombiner)
    {
        _pdfConverter = pdfConverter ?? throw new ArgumentNullException(nameof(pdfConverter));
        _documentCombiner = documentCombiner ?? throw new ArgumentNullException(nameof(documentCombiner));
    }

    /// <summary>
    /// Pure delegation; the bytes are not inspected here.
    /// </summary>
    public byte[] ConvertToPdf(byte[] docxBytes) =>
        _pdfConverter.ConvertToPdf(docxBytes);

    /// <summary>
    /// Pure delegation; the order of parts is whatever the caller supplies.
    /// </summary>
    public byte[] CombineDocuments(IReadOnlyList<byte[]> parts) =>
        _documentCombiner.Combine(parts);

    /// <summary>
    /// Merges values into template and returns resulting docx bytes.
    /// Only body, headers and footers are processed; images etc. passed through.
    /// </summary>
    public byte[] Merge(Stream templateStream, Dictionary<string, object?> values, IReadOnlyDictionary<string, object?>? highlightLabelValues = null)
    {
        // The template is copied into a private memory stream and rewound, so it can be opened for
        // editing without touching the caller's stream, and the result can later be read back with
        // ToArray.
        using var ms = new MemoryStream();
        templateStream.CopyTo(ms);
        ms.Position = 0;

        using var doc = WordprocessingDocument.Open(ms, isEditable: true);
        var mainPart = doc.MainDocumentPart!;

        // Only the body, header parts and footer parts are searched for markers. Footnotes,
        // comments and other parts keep their text unchanged.
        var roots = new List<OpenXmlCompositeElement> { mainPart.Document.Body! };
        foreach (var hp in mainPart.HeaderParts)
            if (hp.Header is { } h)
                roots.Add(h);
        foreach (var fp in mainPart.FooterParts)
            if (fp.Footer is { } f)
                roots.Add(f);

        // Order per root matters: repeat rows first, then ordinary markers, then highlighted
        // labels. Label replacement therefore sees text in which markers have already been filled.
        foreach (var root in roots)
        {
            // Expand repeat rows before filling fields so the clone can capture the source row.
            ExpandRepeatRows(root, values);
            // The paragraph list is snapshotted, because MergeParagraph may insert cloned list
            // paragraphs. Those clones are already filled and are not visited again.
            foreach (var para in root.Descendants<Paragraph>().ToList())
            {
                MergeParagraph(para, values);
            }

            // Highlighted labels → value (keep run formatting).
            if (highlightLabelValues != null && highlightLabelValues.Count > 0)
            {
                ReplaceHighlightedText(root, highlightLabelValues);
            }
        }

        // Header and footer parts are saved separately from the main document, and the package is
        // closed before the stream is copied out, so every edit is in the returned bytes.
        doc.Save();
        foreach (var hp in mainPart.HeaderParts)
        {
            hp.Header!.Save();
        }
        foreach (var fp in mainPart.FooterParts)
        {
            fp.Footer!.Save();
        }
        // Disposing flushes the package into ms. Without it, ToArray could return bytes that lack
        // the edits.
        doc.Dispose();

        return ms.ToArray();
    }

    // Replaces the text of every group of adjacent highlighted runs whose concatenated text matches a
    // label key with the corresponding value, keeping the first run's own character formatting (font,
    // size, color, italic…). Matching is exact (case-sensitive) against the group text trimmed of
    // surrounding whitespace, e.g. labelKey "C144" matches " C144 " but not "C1440". Multiple
    // highlighted groups with the same text are all replaced-with-value across the merge.
    private static void ReplaceHighlightedText(OpenXmlCompositeElement root, IReadOnlyDictionary<string, object?> labelValues)
    {
        // Only runs that are direct children of the paragraph are grouped. A run nested inside
        // another element, such as a hyperlink, is not part of any group.
        foreach (var para in root.Descendants<Paragraph>().ToList())
        {
            // The runs are snapshotted so that runs.IndexOf still gives a stable position after
            // Flush edits the paragraph.
            var runs = para.Elements<Run>().ToList();
            var group = new List<Run>();
            var groupText = new StringBuilder();

            // Closes the current run of adjacent highlighted runs: it looks up its trimmed text
            // and, when a label matches, writes the value, then always resets the group for the
            // next one.
            void Flush()
            {
                if (group.Count == 0) return;
                var key = groupText.ToString().Trim();
                if (key.Length > 0 && labelValues.TryGetValue(key, out var val))
                {
                    // An array value becomes one line per item (see FormatArrayLines); any other
                    // value becomes a single line. An empty array yields one empty line, which
                    // clears the label.
                    var lines = FormatArrayLines(val) ?? [ValueToString(val)];
                    // In a list paragraph with two or more lines, the value is spread over cloned
                    // paragraphs instead. The group's index among the paragraph's direct runs lets
                    // each clone find the same group.
                    if (TrySpreadHighlightedListItem(para, lines, runs.IndexOf(group[0])))
                    {
                        group.Clear(); groupText.Clear(); return;
                    }

                    // Clear text from every run; first run gets value, others are emptied.
                    // All runs and their formatting are preserved.
                    foreach (var r in group)
                        foreach (var t in r.Descendants<Text>()) t.Text = string.Empty;

                    // The value lands in the first run, with a Break between lines. For example,
                    // lines ["A","B"] give Text "A", Break, Text "B", all in the first run's
                    // formatting.
                    var first = group[0];
                    foreach (var t in first.Descendants<Text>().ToList()) t.Remove();

                    for (var i = 0; i < lines.Count; i++)
                    {
                        if (i > 0) first.AppendChild(new Break());
                        first.AppendChild(new Text(lines[i]) { Space = SpaceProcessingModeValues.Preserve });
                    }
                }
                group.Clear(); groupText.Clear();
            }

            // Any run without highlight or fill ends the current group, so two highlighted labels
            // separated by a plain space are looked up separately.
            foreach (var run in runs)
            {
                if (IsHighlighted(run))
                {
                    group.Add(run);
                    foreach (var t in run.Descendants<Text>()) groupText.Append(t.Text);
                }
                else
                {
                    Flush();
                }
            }
            // A final flush handles a group that reaches the end of the paragraph.
            Flush();
        }
    }

    /// <summary>
    /// Looks only at numbering set directly on the paragraph; numbering that comes only from a
    /// paragraph style does not count here.
    /// </summary>
    private static bool IsListItem(Paragraph para) =>
        para.ParagraphProperties?.NumberingProperties is not null;

    /// <summary>
    /// Writes one line of value content into the first highlighted run group (placeholder style)
    /// that starts at or after the run at <paramref name="startRun"/>, the matched label's group.
    /// </summary>
    private static void ApplyTextToFirstHighlightedGroup(Paragraph para, string line, int startRun)
    {
        // startRun is an index among direct child runs, taken from the original paragraph. Because
        // clones come from an unedited copy, the same index points at the same group in each
        // clone.
        var runs = para.Elements<Run>().Skip(startRun).ToList();
        var inGroup = false;
        bool written = false;
        // Non-highlighted runs before the group are skipped. The first highlighted run receives
        // the line, the rest of that group are emptied, and the first plain run after the group
        // ends the scan.
        foreach (var run in runs)
        {
            if (IsHighlighted(run))
            {
                if (!written)
                {
                    foreach (var t in run.Descendants<Text>().ToList())
                        t.Remove();
                    run.AppendChild(new Text(line) { Space = SpaceProcessingModeValues.Preserve });
                    written = true;
                    inGroup = true;
                }
                else if (inGroup)
                {
                    foreach (var t in run.Descendants<Text>())
                        t.Text = string.Empty;
                }
            }
            else if (inGroup)
            {
                // Stopping here leaves later highlighted groups in the same paragraph untouched.
                return;
            }
        }
    }

    /// <summary>
    /// Khi giá trị chọn (vd nhiều sản phẩm) là danh sách trong một đoạn đánh số (bullet/decimal):
    /// tách thành nhiều đoạn cùng kiểu đánh số, giữ định dạng run gốc.
    /// </summary>
    /// <returns>True nếu đã tách được thành nhiều mục.</returns>
    private static bool TrySpreadHighlightedListItem(Paragraph para, List<string> lines, int startRun)
    {
        // A single line needs no extra paragraphs, and a detached paragraph has nowhere to insert
        // siblings; in both cases the caller falls back to the in-run write.
        if (!IsListItem(para) || lines.Count <= 1) return false;
        var parent = para.Parent;
        if (parent is null) return false;

        // The template is cloned before the original is edited, so every clone still carries the
        // label text and highlight to locate.
        var template = (Paragraph)para.CloneNode(true)!;
        // The original paragraph keeps the first line. Each later line goes into its own clone,
        // inserted after the previous one to keep item order.
        ApplyTextToFirstHighlightedGroup(para, lines[0], startRun);
        OpenXmlElement insertAfter = para;
        for (var i = 1; i < lines.Count; i++)
        {
            var clone = (Paragraph)template.CloneNode(true)!;
            ApplyTextToFirstHighlightedGroup(clone, lines[i], startRun);
            parent.InsertAfter(clone, insertAfter);
            insertAfter = clone;
        }
        return true;
    }

    /// <summary>
    /// A run counts as highlighted either by a highlight color other than None, or by a shading
    /// fill that is not blank, "auto", white or black (an optional leading '#' is ignored). For
    /// example, fill "#FFFF00" counts, while "ffffff" does not.
    /// </summary>
    private static bool IsHighlighted(Run run)
    {
        var rPr = run.RunProperties;
        if (rPr is null) return false;
        var hl = rPr.Highlight?.Val;
        bool hasHighlight = hl is not null && hl.Value != HighlightColorValues.None;
        var fill = rPr.Shading?.Fill?.Value;
        bool hasFill = !string.IsNullOrWhiteSpace(fill)
                       && !fill.Equals("auto", StringComparison.OrdinalIgnoreCase)
                       && !fill.TrimStart('#').Equals("FFFFFF", StringComparison.OrdinalIgnoreCase)
                       && !fill.TrimStart('#').Equals("000000", StringComparison.OrdinalIgnoreCase);
        return hasHighlight || hasFill;
    }

    /// <summary>
    /// Scans every table row under the container, nested tables included, against a snapshot, since
    /// rows are inserted and removed while looping.
    /// </summary>
    private static void ExpandRepeatRows(OpenXmlCompositeElement container, Dictionary<string, object?> values)
    {
        var rows = container.Descendants<TableRow>().ToList();
        foreach (var row in rows)
        {
            // Text is joined across runs so that a marker split over several runs is still found.
            // Only the first dotted marker decides which array drives the row.
            var rowText = string.Concat(row.Descendants<Text>().Select(t => t.Text));
            var m = DottedMarkerPattern.Match(rowText);
            if (!m.Success) continue;

            // The root is lowercased before lookup, so the values dictionary must be reachable by
            // the lowercase key.
            var root = m.Groups[1].Value.ToLowerInvariant();
            if (!values.TryGetValue(root, out var val)) continue;

            var items = AsArray(val);
            if (items is null) continue; // keep the dotted marker intact for filter stripping

            var parent = row.Parent;
            if (parent is null) continue;
            OpenXmlElement insertAfter = row;

            // Each element gets its own deep clone of the untouched source row. Clones are chained
            // after one another, so with items [a,b,c] the rows appear in order a, b, c where the
            // source row stood.
            foreach (var item in items)
            {
                var clone = (TableRow)row.CloneNode(true)!;
                foreach (var para in clone.Descendants<Paragraph>().ToList())
                {
                    MergeParagraphDotted(para, root, item);
                }
                parent.InsertAfter(clone, insertAfter);
                insertAfter = clone;
            }

            // The source row is removed even when the array is empty, so an empty array leaves no
            // row at all.
            row.Remove();
        }
    }

    /// <summary>
    /// Only a JsonElement of kind Array counts. Any other collection type, or a JSON scalar, yields
    /// null.
    /// </summary>
    private static List<JsonElement>? AsArray(object? val)
    {
        if (val is JsonElement el && el.ValueKind == JsonValueKind.Array)
            return el.EnumerateArray().ToList();
        return null;
    }

    /// <summary>Merges dotted markers like {{root.field}} using the given array element.</summary>
    private static void MergeParagraphDotted(Paragraph para, string root, JsonElement item)
    {
        // Same two-pass approach as MergeParagraph, but values come from one array element instead
        // of the dictionary.
        var runs = para.Descendants<Run>().ToList();
        if (runs.Count == 0) return;

        var allText = string.Concat(runs.SelectMany(r => r.Descendants<Text>()).Select(t => t.Text));
        if (!DottedMarkerPattern.IsMatch(allText)) return;

        // Markers for a different root are returned unchanged. For a non-object element or a
        // missing field, the result is empty. Field names match case-insensitively, so
        // {{items.Name}} reads property "name".
        string Lookup(Match m)
        {
            var markerRoot = m.Groups[1].Value.ToLowerInvariant();
            var segment = m.Groups[2].Value;
            if (markerRoot != root) return m.Value;
            if (item.ValueKind != JsonValueKind.Object) return string.Empty;
            foreach (var prop in item.EnumerateObject())
            {
                if (string.Equals(prop.Name, segment, StringComparison.OrdinalIgnoreCase))
                    return ValueToString(prop.Value);
            }
            return string.Empty;
        }

        string ReplaceText(string text, Match m)
        {
            var rep = Lookup(m);
            // An unchanged marker is returned as is, with no padding; only real replacements get
            // spaces added.
            return rep != m.Value ? PadAroundMatch(text, m, rep) : rep;
        }

        var replaced = false;
        foreach (var run in runs)
        {
            var ts = run.Descendants<Text>().ToList();
            if (ts.Count == 0)
                continue;

            var runText = string.Concat(ts.Select(t => t.Text));
            if (!DottedMarkerPattern.IsMatch(runText)) continue;

            // Replacement within a single run keeps that run's formatting, and the run's text is
            // collapsed into its first Text element.
            var runNew = DottedMarkerPattern.Replace(runText, m => ReplaceText(runText, m));
            if (runNew == runText) continue;

            ts[0].Text = runNew;
            ts[0].Space = SpaceProcessingModeValues.Preserve;
            for (var i = 1; i < ts.Count; i++) ts[i].Text = string.Empty;
            replaced = true;
        }
        // The whole-paragraph pass below runs only when no single run changed, which is the case
        // of markers split across runs.
        if (replaced) return;

        // The rebuilt text goes into the first Text element and all other Text elements are
        // emptied, so the whole paragraph takes on the first run's formatting.
        var newText = DottedMarkerPattern.Replace(allText, m => ReplaceText(allText, m));
        var textElements = runs.SelectMany(r => r.Descendants<Text>()).ToList();
        if (textElements.Count > 0)
        {
            textElements[0].Text = newText;
            textElements[0].Space = SpaceProcessingModeValues.Preserve;
            for (var i = 1; i < textElements.Count; i++) textElements[i].Text = string.Empty;
        }
    }

    /// <summary>
    /// Arrays become their lines joined by LineSeparator, which SetRunMultiLineText later turns
    /// into breaks. Any other value becomes its plain string.
    /// </summary>
    private static string? ReplacementFor(object? val)
    {
        var lines = FormatArrayLines(val);
        return lines is null ? ValueToString(val) : string.Join(LineSeparator, lines);
    }

    /// <summary>Adds a space around the replaced marker when the surrounding text is glued to it.</summary>
    private static string PadAroundMatch(string runText, Match m, string rendered)
    {
        // An empty value adds no padding, so a missing field does not leave stray spaces.
        if (string.IsNullOrEmpty(rendered))
            return rendered;
        var start = m.Index;
        var end = m.Index + m.Length;
        var before = start > 0 ? runText[start - 1].ToString() : string.Empty;
        var after = end < runText.Length ? runText[end].ToString() : string.Empty;
        // A space is added before the value when it follows a letter, digit or ':' and does not
        // itself start with whitespace. For example, "Tên:{{name}}" with "An" gives "Tên: An".
        var prefix = before.Length > 0
                     && (WordCharRegex.IsMatch(before) || before == ":")
                     && !char.IsWhiteSpace(rendered[0]);
        var last = rendered[^1];
        // A space is added after the value when a letter or digit follows directly. For example,
        // "{{qty}}kg" with "5" gives "5 kg".
        var suffix = after.Length > 0
                     && WordCharRegex.IsMatch(after)
                     && !char.IsWhiteSpace(last);
        return (prefix ? " " : string.Empty) + rendered + (suffix ? " " : string.Empty);
    }

    private static string? ReplacementForWithPrefix(string? prefix, object? val)
    {
        // Only the prefix "datevn" is handled; any other prefix is ignored and the value is
        // rendered as if unprefixed.
        if (string.Equals(prefix, "datevn", StringComparison.OrdinalIgnoreCase))
        {
            var raw = ValueToString(val);
            if (string.IsNullOrWhiteSpace(raw))
                return string.Empty;

            // The parse uses the invariant culture. Day and month are zero-padded to two digits,
            // so day 5 prints as 05. Text that does not parse is output unchanged, and blank text
            // becomes empty.
            if (DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dt))
                return $"Ngày {dt.Day:D2} tháng {dt.Month:D2} năm {dt.Year}";

            return raw;
        }

        return ReplacementFor(val);
    }

    /// <summary>Replaces run content; uses line breaks for multi-line text, keeping run formatting.</summary>
    private static void SetRunMultiLineText(Run run, string text)
    {
        // All existing Text elements are removed and rebuilt. Breaks and text are appended at the
        // end of the run, while its run properties stay in place.
        foreach (var t in run.Descendants<Text>().ToList())
            t.Remove();

        // Each LineSeparator becomes a Break. For example, "A\x1EB" yields Text "A", Break, Text
        // "B".
        var parts = text.Split(LineSeparator);
        for (var i = 0; i < parts.Length; i++)
        {
            if (i > 0) run.AppendChild(new Break());
            run.AppendChild(new Text(parts[i]) { Space = SpaceProcessingModeValues.Preserve });
        }
    }

    /// <summary>
    /// Per-run marker replacement used for list spreading. The marker whose key equals spreadKey
    /// gets spreadValue (one line of the array), and every other marker is filled from values as
    /// usual. There is no cross-run fallback here, so a marker split across runs stays as it is.
    /// </summary>
    private static void ApplyMarkerValueToParagraph(
        Paragraph para,
        Dictionary<string, object?> values,
        string? spreadKey,
        string? spreadValue)
    {
        foreach (var run in para.Descendants<Run>().ToList())
        {
            var ts = run.Descendants<Text>().ToList();
            if (ts.Count == 0)
                continue;

            var runText = string.Concat(ts.Select(t => t.Text));
            if (!MarkerPattern.IsMatch(runText)) continue;

            var runNew = MarkerPattern.Replace(runText, m =>
            {
                var prefix = m.Groups[1].Success ? m.Groups[1].Value.ToLowerInvariant() : null;
                var key = m.Groups[2].Value.ToLowerInvariant();
                // spreadKey is already lowercase, which matches the lowercased key read from the
                // marker.
                if (spreadKey is not null && key == spreadKey)
                {
                    return PadAroundMatch(runText, m, spreadValue ?? string.Empty);
                }
                if (!values.TryGetValue(key, out var val))
                    return m.Value;
                var rep = ReplacementForWithPrefix(prefix, val);
                return PadAroundMatch(runText, m, rep);
            });

            if (runNew == runText) continue;

            if (runNew.Contains(LineSeparator, StringComparison.Ordinal))
            {
                SetRunMultiLineText(run, runNew);
            }
            else
            {
                ts[0].Text = runNew;
                ts[0].Space = SpaceProcessingModeValues.Preserve;
                for (int i = 1; i < ts.Count; i++)
                    ts[i].Text = string.Empty;
            }
        }
    }

    /// <summary>
    /// Replaces markers in one paragraph. A list paragraph whose marker holds an array of two or
    /// more lines is spread into one paragraph per line. Otherwise markers are filled run by run,
    /// and the cross-run rewrite is used only when no run changed.
    /// </summary>
    private static void MergeParagraph(Paragraph para, Dictionary<string, object?> values)
    {
        var runs = para.Descendants<Run>().ToList();
        if (runs.Count == 0) return;

        var allText = string.Concat(runs.SelectMany(r => r.Descendants<Text>()).Select(t => t.Text));

        if (!MarkerPattern.IsMatch(allText)) return;

        // Markers are checked in order, and only the first one whose value yields two or more
        // lines drives the spread. Any other array markers in that paragraph are filled as
        // multi-line text.
        if (IsListItem(para))
        {
            foreach (Match m in MarkerPattern.Matches(allText))
            {
                var key = m.Groups[2].Value.ToLowerInvariant();
                if (!values.TryGetValue(key, out var val)) continue;
                var lines = FormatArrayLines(val);
                // Non-array values, and arrays with fewer than two printable items, are not
                // spread; they go through the normal path below.
                if (lines is null || lines.Count < 2) continue;

                // The unedited template is cloned first, so each clone still holds the marker for
                // its own line.
                var template = (Paragraph)para.CloneNode(true)!;
                ApplyMarkerValueToParagraph(para, values, key, lines[0]);
                OpenXmlElement insertAfter = para;
                for (var i = 1; i < lines.Count; i++)
                {
                    var clone = (Paragraph)template.CloneNode(true)!;
                    ApplyMarkerValueToParagraph(clone, values, key, lines[i]);
                    para.Parent?.InsertAfter(clone, insertAfter);
                    insertAfter = clone;
                }

                // The original paragraph and its clones are fully filled by
                // ApplyMarkerValueToParagraph, so the normal path is skipped.
                return;
            }
        }

        // Markers held entirely inside one run are replaced there, keeping that run's formatting.
        // Unknown keys leave the marker text as it was.
        bool replaced = false;
        foreach (var run in runs)
        {
            var ts = run.Descendants<Text>().ToList();
            if (ts.Count == 0)
                continue;

            var runText = string.Concat(ts.Select(t => t.Text));
            if (!MarkerPattern.IsMatch(runText)) continue;

            var runNew = MarkerPattern.Replace(runText, m =>
            {
                var prefix = m.Groups[1].Success ? m.Groups[1].Value.ToLowerInvariant() : null;
                var key = m.Groups[2].Value.ToLowerInvariant();
                if (!values.TryGetValue(key, out var val))
                    return m.Value;
                var rep = ReplacementForWithPrefix(prefix, val);
                return PadAroundMatch(runText, m, rep);
            });

            if (runNew == runText) continue;

            if (runNew.Contains(LineSeparator, StringComparison.Ordinal))
            {
                SetRunMultiLineText(run, runNew);
            }
            else
            {
                ts[0].Text = runNew;
                ts[0].Space = SpaceProcessingModeValues.Preserve;
                for (var i = 1; i < ts.Count; i++)
                    ts[i].Text = string.Empty;
            }
            replaced = true;
        }
        // The paragraph-wide pass below handles markers split across runs, and runs only when
        // nothing changed run by run.
        if (replaced) return;

        // Padding is judged against the paragraph's joined text, because the marker's neighbours
        // may sit in other runs.
        var newText = MarkerPattern.Replace(allText, m =>
        {
            var prefix = m.Groups[1].Success ? m.Groups[1].Value.ToLowerInvariant() : null;
            var key = m.Groups[2].Value.ToLowerInvariant();
            if (!values.TryGetValue(key, out var val))
                return m.Value;
            var rep = ReplacementForWithPrefix(prefix, val);
            return PadAroundMatch(allText, m, rep);
        });
        // No marker had a value: the runs are left as they are, formatting included.
        if (newText == allText) return;

        var textElements = runs.SelectMany(r => r.Descendants<Text>()).ToList();
        if (textElements.Count > 0)
        {
            // Multi-line results go into the first run as text and breaks, and every other run's
            // text is emptied. Otherwise everything goes into the first Text element. Either way
            // the paragraph takes the first run's formatting.
            if (newText.Contains(LineSeparator, StringComparison.Ordinal) && runs.Count > 0)
            {
                SetRunMultiLineText(runs[0], newText);
                for (var i = 1; i < runs.Count; i++)
                    foreach (var t in runs[i].Descendants<Text>())
                        t.Text = string.Empty;
            }
            else
            {
                textElements[0].Text = newText;
                textElements[0].Space = SpaceProcessingModeValues.Preserve;
                for (var i = 1; i < textElements.Count; i++)
                    textElements[i].Text = string.Empty;
            }
        }
    }

    /// <summary>
    /// Bulleted/numbered lists: one line per array item; objects give "key: value" pairs joined by commas
    /// (a single property gives its value only).
    /// </summary>
    private static List<string>? FormatArrayLines(object? val)
    {
        // A non-array returns null, so callers can tell scalars apart from lists.
        if (val is not JsonElement el || el.ValueKind != JsonValueKind.Array)
            return null;
        var items = el.EnumerateArray().ToList();
        // An empty array gives one empty line, not an empty list, so the marker or label is
        // cleared rather than left in place.
        if (items.Count == 0) return [string.Empty];

        var lines = new List<string>(items.Count);
        foreach (var it in items)
        {
            if (it.ValueKind == JsonValueKind.Object)
            {
                // Properties with blank values are dropped. An object with none left is skipped.
                // With one left, only its value is used, and with several the line reads "name:
                // value, name: value". For example, {"ten":"A","sl":2} becomes "ten: A, sl: 2".
                var props = it.EnumerateObject().Where(p => !string.IsNullOrWhiteSpace(ValueToString(p.Value))).ToList();
                if (props.Count == 0) continue;
                if (props.Count == 1)
                    lines.Add(ValueToString(props[0].Value));
                else
                    lines.Add(string.Join(", ", props.Select(p => $"{p.Name}: {ValueToString(p.Value)}")));
            }
            else
            {
                var s = ValueToString(it);
                if (!string.IsNullOrWhiteSpace(s)) lines.Add(s);
            }
        }
        return lines;
    }

    /// <summary>
    /// Numbers keep their raw JSON text, so 1.50 stays "1.50". Booleans print lowercase, JSON null
    /// prints empty, and objects or arrays print as raw JSON. Values that are not JSON use
    /// ToString.
    /// </summary>
    private static string ValueToString(object? val) =>
        val switch
        {
            null => string.Empty,
            JsonElement el => el.ValueKind switch
            {
                JsonValueKind.String => el.GetString() ?? string.Empty,
                JsonValueKind.Number => el.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null => string.Empty,
                _ => el.GetRawText()
            },
            _ => val.ToString() ?? string.Empty
        };
}
