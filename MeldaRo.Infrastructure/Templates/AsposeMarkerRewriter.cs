using System.Text.RegularExpressions;
using Aspose.Words;
using Aspose.Words.Tables;
using MeldaRo.Application.Templates;
using MeldaRo.Domain.Exceptions;
using MeldaRo.Infrastructure.Licensing;

namespace MeldaRo.Infrastructure.Templates;

/// <summary>
/// Server-side <c>.docx</c> marker rewriter backed by <c>Aspose.Words for .NET</c>.
/// Aspose owns the XML mutation so run formatting is carried over when runs are split or cloned.
/// Implements <see cref="IMarkerRewriter"/>.
/// </summary>
public sealed class AsposeMarkerRewriter : IMarkerRewriter
{
    /// <summary>
    /// Constructs the rewriter and registers the <see cref="Aspose.Words.License"/>
    /// before any <see cref="Aspose.Words.Document"/> is opened.
    /// </summary>
    public AsposeMarkerRewriter() => AsposeLicenseHelper.RegisterLicense();

    /// <summary>
    /// Wraps the text of the run selection in <paramref name="paragraphIndex"/> with a braced
    /// marker token. Aspose preserves the character formatting of each run.
    /// </summary>
    public void InsertMarker(Stream input, Stream output, int paragraphIndex, int charOffset, int length, string fieldKey)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);
        if (string.IsNullOrWhiteSpace(fieldKey)) throw new ArgumentException("Field key is required.", nameof(fieldKey));
        if (paragraphIndex < 0) throw new ArgumentOutOfRangeException(nameof(paragraphIndex));
        if (charOffset < 0) throw new ArgumentOutOfRangeException(nameof(charOffset));
        if (length <= 0) throw new ArgumentOutOfRangeException(nameof(length));

        var doc = new Document(input);

        // Snapshot the paragraphs into a list up front so later insert/remove logic is isolated
        // from the underlying node collection.
        var paragraphs = doc.GetChildNodes(NodeType.Paragraph, true).Cast<Paragraph>().ToList();
        if (paragraphIndex >= paragraphs.Count)
            throw new InvalidOperationException($"Paragraph index {paragraphIndex} out of range ({paragraphs.Count} paragraphs).");
        var paragraph = paragraphs[paragraphIndex];

        // Only direct child runs are counted (deep = false). Text in runs nested under other
        // inline nodes does not count toward charOffset.
        var runs = paragraph.GetChildNodes(NodeType.Run, false).Cast<Run>().ToList();

        // Build start/end index arrays for the run boundaries inside the paragraph.
        var starts = new int[runs.Count];
        var ends = new int[runs.Count];
        var cursor = 0;
        for (var i = 0; i < runs.Count; i++)
        {
            starts[i] = cursor;
            var n = runs[i].Text.Length;
            ends[i] = cursor + n;
            cursor += n;
        }

        // Worked example: with runs "Hello " (0..6) and "World" (6..11), offset 4 and length 4
        // give rangeEnd 8. The start run is 0 and the end run is 1, with firstStart 4 and lastEnd 2,
        // so the paragraph becomes "Hell" + marker + "rld". rangeEnd is exclusive, so the last
        // selected character is at rangeEnd - 1.
        var rangeEnd = charOffset + length;
        if (rangeEnd > cursor)
            throw new InvalidOperationException($"Selection (offset {charOffset}, length {length}) extends past paragraph length {cursor}.");

        var startRunIndex = AsposeRunHelper.FindRunIndex(starts, ends, charOffset);
        var endRunIndex = AsposeRunHelper.FindRunIndex(starts, ends, rangeEnd - 1);
        if (startRunIndex < 0 || endRunIndex < 0) throw new InvalidOperationException("Selection does not map to any run.");

        var first = runs[startRunIndex];
        var last = runs[endRunIndex];
        var firstStart = charOffset - starts[startRunIndex];
        var lastEnd = rangeEnd - starts[endRunIndex];

        var marker = "{" + fieldKey + "}";
        // The marker run is a deep clone of the first selected run, so it takes that run's
        // formatting rather than the formatting of any later run in the selection.
        var insertionRun = (Run)first.Clone(true);
        insertionRun.Text = marker;

        if (startRunIndex == endRunIndex)
        {
            // Selection fully inside one run — possibly with leading/trailing pieces left over.
            var parts = first.Text;
            // firstStart and lastEnd are both relative to this run, so the text before and after
            // the selection can be sliced directly. An empty before string leaves an empty run in
            // place.
            var before = parts[..firstStart];
            var after = parts[lastEnd..];
            first.Text = before;
            paragraph.InsertAfter(insertionRun, first);
            if (after.Length > 0)
            {
                var tail = (Run)first.Clone(true);
                tail.Text = after;
                paragraph.InsertAfter(tail, insertionRun);
            }
        }
        else
        {
            // Selection crosses run boundaries. Keep the first run up to firstStart, drop middle runs,
            // trim the last run starting at lastEnd, and put the marker run between them.
            first.Text = first.Text[..firstStart];
            // lastEnd is relative to the last run's start, so this keeps only the characters after
            // the selection. Runs strictly between first and last are wholly inside the selection.
            last.Text = last.Text[lastEnd..];
            for (var i = startRunIndex + 1; i <= endRunIndex - 1; i++) runs[i].Remove();
            paragraph.InsertAfter(insertionRun, first);
        }

        // The result is always written as DOCX to output, whatever the input format.
        doc.Save(output, SaveFormat.Docx);
    }

    /// <summary>
    /// Replaces every <c>{token}</c> whose key body equals <paramref name="oldKey"/> with
    /// <paramref name="newKey"/>. Format / repeat-pool / nested-suffix wrappers are preserved.
    /// The document is saved in place when anything changed.
    /// </summary>
    public void RenameMarkerKey(string path, string oldKey, string newKey)
    {
        // Blank keys, identical keys (compared ordinally), or a missing file make this a silent
        // no-op.
        if (string.IsNullOrWhiteSpace(oldKey) || string.IsNullOrWhiteSpace(newKey) || string.Equals(oldKey, newKey, StringComparison.Ordinal)) return;
        if (!File.Exists(path)) return;

        // Group 1 is one or two opening braces, group 2 is an optional type prefix, group 3 is the
        // key, group 4 is an optional ".suffix", and group 5 is the closing braces. For example,
        // "{{date:client.name}}" with oldKey "client" and newKey "customer" becomes
        // "{{date:customer.name}}". Matching ignores case, so the key body matches in any letter
        // case.
        var pattern = new Regex("(\\{{1,2})(?:(text|textarea|number|date|select|boolean|currency|repeat):)?(" + Regex.Escape(oldKey) + ")((?:\\.[a-zA-Z_][a-zA-Z0-9_]*)?)(\\}{1,2})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        var doc = new Document(path);
        var modified = false;
        foreach (Paragraph paragraph in doc.GetChildNodes(NodeType.Paragraph, true))
        {
            if (RenameInParagraph(paragraph, pattern, oldKey, newKey)) modified = true;
        }

        // The file is written back only when at least one match was replaced, so untouched
        // documents are not re-saved.
        if (modified) doc.Save(path);
    }

    /// <summary>
    /// Removes every marker whose key body equals <paramref name="key"/>. When removeRepeaterTable
    /// is true, tables whose text contains such a marker are removed first; markers in the remaining
    /// paragraphs are then blanked. Returns <c>true</c> if anything was removed. The document is
    /// modified in place.
    /// </summary>
    public bool RemoveMarker(string path, string key, bool removeRepeaterTable)
    {
        // A blank key or a missing file returns false without opening anything.
        if (string.IsNullOrWhiteSpace(key)) return false;
        if (!File.Exists(path)) return false;

        var pattern = new Regex("(\\{{1,2})(?:(text|textarea|number|date|select|boolean|currency|repeat):)?(" + Regex.Escape(key) + ")((?:\\.[a-zA-Z_][a-zA-Z0-9_]*)?)(\\}{1,2})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        var doc = new Document(path);
        var modified = false;

        // First pass: identify and remove tables whose concatenated text matches the key.
        if (removeRepeaterTable)
        {
            // The list is materialised before any removal so the live node collection is not
            // changed while it is being enumerated.
            foreach (Table table in doc.GetChildNodes(NodeType.Table, true).Cast<Table>().ToList())
            {
                // The test uses the table's full text, so a marker anywhere in any cell removes
                // the whole table.
                if (pattern.IsMatch(table.GetText()))
                {
                    table.Remove();
                    modified = true;
                }
            }
        }

        // Second pass: blank standalone paragraph markers.
        foreach (Paragraph paragraph in doc.GetChildNodes(NodeType.Paragraph, true))
        {
            if (BlankMarkerInParagraph(paragraph, pattern)) modified = true;
        }

        if (modified) doc.Save(path);
        return modified;
    }

    /// <summary>
    /// Transforms a grid table into a repeater by writing dotted column markers into the cells of
    /// the data row and removing every row except the header row and the data row. Aspose preserves
    /// run properties during the edits.
    /// </summary>
    public void InsertDottedMarkers(Stream input, Stream output, int tableIndex, int dataRowIndex, string rootKey, IReadOnlyList<(int CellIndex, string ColumnKey)> cells)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);
        if (string.IsNullOrWhiteSpace(rootKey)) throw new ArgumentException("Root key is required.", nameof(rootKey));
        ArgumentNullException.ThrowIfNull(cells);
        if (cells.Count == 0) throw new ArgumentException("At least one cell mapping is required.", nameof(cells));
        if (tableIndex < 0) throw new ArgumentOutOfRangeException(nameof(tableIndex));
        if (dataRowIndex < 0) throw new ArgumentOutOfRangeException(nameof(dataRowIndex));

        var doc = new Document(input);
        var tables = doc.GetChildNodes(NodeType.Table, true).Cast<Table>().ToList();
        if (tableIndex >= tables.Count)
            throw new DomainException($"Table index {tableIndex} is out of range (document contains {tables.Count} tables).");

        var table = tables[tableIndex];
        // This rejects header or footer tables, nested tables, tables flagged 'U' (merged or
        // uneven) and tables flagged 'M' (already holding markers) before any edit.
        ValidateTableEligibility(table, tableIndex);

        if (dataRowIndex >= table.Rows.Count)
            throw new DomainException($"Row index {dataRowIndex} is out of range (table has {table.Rows.Count} rows).");
        var row = table.Rows[dataRowIndex];

        // Every mapping is validated before any cell is written, so a bad index or empty key
        // throws without leaving a half-converted table.
        foreach (var (cellIndex, columnKey) in cells)
        {
            if (cellIndex < 0 || cellIndex >= row.Cells.Count)
                throw new DomainException($"Cell index {cellIndex} is out of range (row has {row.Cells.Count} cells).");
            if (string.IsNullOrWhiteSpace(columnKey))
                throw new DomainException("Column key must not be empty.");
        }

        foreach (var (cellIndex, columnKey) in cells)
        {
            var cell = row.Cells[cellIndex];
            var markerText = "{" + rootKey + "." + columnKey + "}";
            WriteCellMarker(cell, markerText);
        }

        // Remove extras to flatten repeater
        // Keep ONLY row 0 (header) and dataRowIndex (marker row).
        for (int i = table.Rows.Count - 1; i >= 0; i--)
        {
            if (i != 0 && i != dataRowIndex)
                table.Rows[i].Remove();
        }

        doc.Save(output, SaveFormat.Docx);
    }

    private static void WriteCellMarker(Cell cell, string markerText)
    {
        var paragraph = cell.GetChildNodes(NodeType.Paragraph, false)
            .Cast<Paragraph>()
            .FirstOrDefault();
        // A cell with no direct paragraph is left unchanged without any error.
        if (paragraph is null) return;

        var firstRun = paragraph.GetChildNodes(NodeType.Run, false).Cast<Run>().FirstOrDefault();

        // Clear existing runs to ensure only the marker remains
        foreach (Paragraph p in cell.GetChildNodes(NodeType.Paragraph, false).Cast<Paragraph>().ToList())
        {
            foreach (Run r in p.GetChildNodes(NodeType.Run, false).Cast<Run>().ToList())
                r.Remove();
        }

        Run markerRun;
        if (firstRun is not null)
        {
            // A shallow clone keeps the first run's own properties without its text, so the marker
            // keeps that run's formatting.
            markerRun = (Run)firstRun.Clone(false);
        }
        else
        {
            // A cell with no runs gets a run with default formatting for the document.
            markerRun = new Run(cell.Document);
        }

        markerRun.Text = markerText;
        paragraph.AppendChild(markerRun);
    }

    internal static void ValidateTableEligibility(Table table, int tableIndex)
    {
        if (!TableEligibilityHelper.IsBodyTable(table))
            throw new DomainException($"Table {tableIndex} is in a header or footer section and is not eligible for repeater conversion.");

        if (table.GetAncestor(NodeType.Table) is not null)
            throw new DomainException($"Table {tableIndex} is nested inside another table and is not eligible for repeater conversion.");

        var flag = TableEligibilityHelper.ComputeFlag(table);
        if (flag == 'U')
            throw new DomainException($"Table {tableIndex} contains merged cells or uneven row widths and is not eligible for repeater conversion.");
        if (flag == 'M')
            throw new DomainException($"Table {tableIndex} already contains marker(s) and cannot be converted again. Use the column editor to modify an existing repeater.");
    }

    private static bool RenameInParagraph(Paragraph paragraph, Regex pattern, string oldKey, string newKey)
    {
        var runs = paragraph.GetChildNodes(NodeType.Run, false).Cast<Run>().ToList();
        if (runs.Count == 0) return false;

        var starts = new int[runs.Count];
        var ends = new int[runs.Count];
        var concat = new System.Text.StringBuilder();
        var pos = 0;
        for (var i = 0; i < runs.Count; i++)
        {
            starts[i] = pos;
            var text = runs[i].Text;
            ends[i] = pos + text.Length;
            concat.Append(text);
            pos += text.Length;
        }

        var full = concat.ToString();
        var matches = pattern.Matches(full);
        if (matches.Count == 0) return false;

        // Matches are applied from last to first. The starts/ends arrays are computed once from
        // the original text, and editing a later match never shifts the offsets of an earlier one.
        for (var m = matches.Count - 1; m >= 0; m--)
        {
            var match = matches[m];
            var replacement = match.Groups[1].Value
                + (match.Groups[2].Success ? match.Groups[2].Value + ":" : string.Empty)
                + newKey
                + match.Groups[4].Value
                + match.Groups[5].Value;
            var startRunIndex = AsposeRunHelper.FindRunIndex(starts, ends, match.Index);
            var endRunIndex = AsposeRunHelper.FindRunIndex(starts, ends, match.Index + match.Length - 1);
            // A match that cannot be mapped to runs is skipped. The method still returns true
            // because matches were found.
            if (startRunIndex < 0 || endRunIndex < 0) continue;

            var first = runs[startRunIndex];
            var last = runs[endRunIndex];
            var firstStart = match.Index - starts[startRunIndex];
            var lastEnd = match.Index + match.Length - starts[endRunIndex];

            if (startRunIndex == endRunIndex)
            {
                var parts = first.Text;
                first.Text = parts[..firstStart] + replacement + parts[lastEnd..];
            }
            else
            {
                first.Text = first.Text[..firstStart] + replacement;
                last.Text = last.Text[lastEnd..];
                for (var i = startRunIndex + 1; i <= endRunIndex - 1; i++) runs[i].Remove();
            }
        }

        return true;
    }

    private static bool BlankMarkerInParagraph(Paragraph paragraph, Regex pattern)
    {
        var runs = paragraph.GetChildNodes(NodeType.Run, false).Cast<Run>().ToList();
        if (runs.Count == 0) return false;

        var starts = new int[runs.Count];
        var ends = new int[runs.Count];
        var concat = new System.Text.StringBuilder();
        var pos = 0;
        for (var i = 0; i < runs.Count; i++)
        {
            starts[i] = pos;
            var text = runs[i].Text;
            ends[i] = pos + text.Length;
            concat.Append(text);
            pos += text.Length;
        }

        var matches = pattern.Matches(concat.ToString());
        if (matches.Count == 0) return false;

        // Matches are processed in reverse for the same reason as in rename: the run offsets were
        // captured before any edit, and only later text is changed first.
        for (var m = matches.Count - 1; m >= 0; m--)
        {
            var match = matches[m];
            var startRunIndex = AsposeRunHelper.FindRunIndex(starts, ends, match.Index);
            var endRunIndex = AsposeRunHelper.FindRunIndex(starts, ends, match.Index + match.Length - 1);
            if (startRunIndex < 0 || endRunIndex < 0) continue;

            var first = runs[startRunIndex];
            var last = runs[endRunIndex];
            var firstStart = match.Index - starts[startRunIndex];
            var lastEnd = match.Index + match.Length - starts[endRunIndex];

            if (startRunIndex == endRunIndex)
            {
                var parts = first.Text;
                first.Text = parts[..firstStart] + parts[lastEnd..];
            }
            else
            {
                first.Text = first.Text[..firstStart];
                last.Text = last.Text[lastEnd..];
                for (var i = startRunIndex + 1; i <= endRunIndex - 1; i++) runs[i].Remove();
            }
        }

        return true;
    }
}

internal static class AsposeRunHelper
{
    public static int FindRunIndex(int[] starts, int[] ends, int pos)
    {
        for (var i = 0; i < starts.Length; i++)
        {
            // Zero-length runs can never satisfy pos < ends[i], so a position always resolves to a
            // run that holds the character. -1 means the position lies past the last character.
            if (pos >= starts[i] && pos < ends[i]) return i;
        }

        return -1;
    }
}
