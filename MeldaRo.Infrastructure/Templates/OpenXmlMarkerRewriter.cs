/*
 * Edits a Word document's text at a character range inside one paragraph or table, inserting
 * `{key}` markers, replacing or formatting the selection, and renaming or removing existing
 * markers. The stream-based methods copy the input into memory, locate the target paragraph or
 * table, change its runs, save every body, header and footer part and write the new bytes to the
 * output. The path-based rename and remove methods edit a file in place and save only when a
 * marker was found. Character offsets are counted over the concatenated run text of a paragraph.
 * Those offsets are mapped back to runs by prefix-sum arrays so that runs can be split at range
 * edges.
 */
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MeldaRo.Application.Templates;
using MeldaRo.Domain.Exceptions;

namespace MeldaRo.Infrastructure.Templates;

/// <summary>
/// Writes a configurator marker into a <c>.docx</c> at a character range, splitting OpenXML
/// runs at the range boundary so surrounding (possibly bold/italic/color-styled) text is
/// preserved and only the selected substring is replaced by the <c>{key}</c> token.
/// </summary>
public sealed class OpenXmlMarkerRewriter : IMarkerRewriter
{
    /// <summary>
    /// Inserts `{fieldKey}` in place of the selected range; the shared run surgery lives in
    /// ReplaceRunRange, and selectedText, when given, may move the offset to where that text really
    /// is.
    /// </summary>
    public void InsertMarker(Stream input, Stream output, int paragraphIndex, int charOffset, int length, string fieldKey, string? selectedText = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);
        if (string.IsNullOrWhiteSpace(fieldKey)) throw new ArgumentException("Field key is required.", nameof(fieldKey));
        if (paragraphIndex < 0) throw new ArgumentOutOfRangeException(nameof(paragraphIndex));
        if (charOffset < 0) throw new ArgumentOutOfRangeException(nameof(charOffset));
        if (length <= 0) throw new ArgumentOutOfRangeException(nameof(length));

        // For fieldKey "name" the inserted text is "{name}"; no prefix or dotted part is added
        // here.
        var replacement = "{" + fieldKey + "}";
        // All document access happens in this callback on an in-memory copy, so an exception
        // thrown inside it leaves output unwritten.
        var result = Rewrite(ReadAllBytes(input), wordDoc =>
        {
            var paragraph = ResolveParagraph(wordDoc, paragraphIndex);
            OpenXmlFieldUnlinker.UnlinkParagraphFields(paragraph);

            // Re-read runs AFTER unlink (unlink removes field elements from the DOM).
            var runs = paragraph.Elements<Run>().ToList();
            ReplaceRunRange(paragraph, runs, charOffset, length, selectedText, replacement);
        });
        // The result is written at output's current position; output is neither rewound nor
        // flushed here.
        output.Write(result, 0, result.Length);
    }

    /// <summary>
    /// Same path as InsertMarker but writes newText verbatim; an empty or null newText makes
    /// ReplaceRunRange insert nothing, so the selection is simply deleted.
    /// </summary>
    public void ReplaceText(Stream input, Stream output, int paragraphIndex, int charOffset, int length, string selectedText, string newText)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);
        if (paragraphIndex < 0) throw new ArgumentOutOfRangeException(nameof(paragraphIndex));
        if (charOffset < 0) throw new ArgumentOutOfRangeException(nameof(charOffset));
        if (length <= 0) throw new ArgumentOutOfRangeException(nameof(length));

        var result = Rewrite(ReadAllBytes(input), wordDoc =>
        {
            var paragraph = ResolveParagraph(wordDoc, paragraphIndex);
            OpenXmlFieldUnlinker.UnlinkParagraphFields(paragraph);

            // Re-read runs AFTER unlink (unlink removes field elements from the DOM).
            var runs = paragraph.Elements<Run>().ToList();
            ReplaceRunRange(paragraph, runs, charOffset, length, selectedText, newText);
        });
        output.Write(result, 0, result.Length);
    }

    /// <summary>
    /// Replaces the characters [charOffset, charOffset+length) of the paragraph's run text with one
    /// new run holding replacement, keeping the text on both sides in runs that carry their
    /// original formatting.
    /// </summary>
    private static void ReplaceRunRange(Paragraph paragraph, List<Run> runs, int charOffset, int length, string? selectedText, string? replacement)
    {
        // starts[i] and boundaries[i] are the start and exclusive end of run i in paragraph text;
        // runs "Hello " and "World" give starts [0,6] and boundaries [6,11], and cum ends as 11.
        var boundaries = new int[runs.Count];
        var starts = new int[runs.Count];
        var cum = 0;
        for (var i = 0; i < runs.Count; i++)
        {
            starts[i] = cum;
            var runLen = OpenXmlRunEditor.GetRunText(runs[i]).Length;
            boundaries[i] = cum + runLen;
            cum += runLen;
        }

        // Called after the arrays are built because it reads the same run text; it may move
        // charOffset and change length, so rangeEnd must be computed afterwards.
        ReconcileSelection(runs, ref charOffset, ref length, selectedText);

        var rangeEnd = charOffset + length;
        if (rangeEnd > cum)
        {
            throw new InvalidOperationException($"Selection (offset {charOffset}, length {length}) extends past paragraph length {cum}.");
        }

        // The run of the first selected character and the run of the last one are looked up;
        // rangeEnd - 1 is used because rangeEnd is exclusive. FindRunIndex's negative result is
        // treated as "not found".
        var firstRunIdx = RunOffsetHelper.FindRunIndex(starts, boundaries, charOffset);
        var lastRunIdx = RunOffsetHelper.FindRunIndex(starts, boundaries, rangeEnd - 1);
        if (firstRunIdx < 0 || lastRunIdx < 0)
        {
            throw new InvalidOperationException("Selection does not map to any run.");
        }

        var firstRun = runs[firstRunIdx];
        var lastRun = runs[lastRunIdx];
        // Offsets become run-local: with the runs above, offset 3 and length 5 give rangeEnd 8,
        // run 0 to run 1, localStart 3 and localEndInLast 8 - 6 = 2.
        var localStart = charOffset - starts[firstRunIdx];
        var localEndInLast = rangeEnd - starts[lastRunIdx];

        if (firstRunIdx == lastRunIdx)
        {
            // Segment 0 is kept as the head and segment 2 as the tail; segment 1, the selected
            // part, is dropped.
            var segments = OpenXmlRunEditor.SplitRunChildrenAt(firstRun, localStart, localEndInLast);
            var head = segments[0];
            var tail = segments[2];

            OpenXmlRunEditor.ReplaceRunContent(firstRun, head);

            Run? inserted = null;
            if (!string.IsNullOrEmpty(replacement))
            {
                // The token run takes firstRun as its template and is inserted while firstRun is
                // still attached, since InsertAfterSelf needs a parent.
                inserted = OpenXmlRunEditor.NewTokenRun(firstRun, replacement);
                firstRun.InsertAfterSelf(inserted);
            }

            // Text after the selection moves to a new run placed after the token, or after the
            // head when no token was inserted, so the order stays head, token, tail.
            if (tail.Count > 0)
            {
                var tailRun = OpenXmlRunEditor.NewRunLike(firstRun);
                OpenXmlRunEditor.ReplaceRunContent(tailRun, tail);
                (inserted ?? firstRun).InsertAfterSelf(tailRun);
            }

            // When the selection began at the run's first character the head is empty, and the
            // emptied original is removed only after the new runs were anchored to it.
            if (OpenXmlRunEditor.IsEmpty(firstRun))
            {
                firstRun.Remove();
            }
        }
        else
        {
            // Across runs, the first run keeps only what precedes localStart and the last run
            // keeps only segment 1, what follows localEndInLast.
            var firstSegments = OpenXmlRunEditor.SplitRunChildrenAt(firstRun, localStart);
            OpenXmlRunEditor.ReplaceRunContent(firstRun, firstSegments[0]);

            var lastSegments = OpenXmlRunEditor.SplitRunChildrenAt(lastRun, localEndInLast);
            OpenXmlRunEditor.ReplaceRunContent(lastRun, lastSegments[1]);

            // Runs strictly between the first and last are wholly inside the selection and are
            // dropped.
            for (var i = firstRunIdx + 1; i <= lastRunIdx - 1; i++)
            {
                runs[i].Remove();
            }

            if (!string.IsNullOrEmpty(replacement))
            {
                var inserted = OpenXmlRunEditor.NewTokenRun(firstRun, replacement);
                firstRun.InsertAfterSelf(inserted);
            }

            // A first or last run left with no content is removed, after the token was placed
            // after the first run.
            if (OpenXmlRunEditor.IsEmpty(firstRun))
            {
                firstRun.Remove();
            }

            if (OpenXmlRunEditor.IsEmpty(lastRun))
            {
                lastRun.Remove();
            }
        }
    }

    /// <summary>
    /// Adjusts charOffset and length so they point at selectedText in the actual run text, since
    /// client offsets can drift from the document's text.
    /// </summary>
    private static void ReconcileSelection(List<Run> runs, ref int charOffset, ref int length, string? selectedText)
    {
        // Every whitespace character, including a non-breaking space, becomes a plain space; the
        // mapping is one-to-one, so offsets found in normalized text are valid in the raw run
        // text.
        string NormWs(string s) => new(s.Select(m => char.IsWhiteSpace(m) ? ' ' : m).ToArray());

        // Without selectedText the caller's offset and length are used as given.
        if (string.IsNullOrEmpty(selectedText))
        {
            return;
        }

        var paragraphText = NormWs(string.Concat(runs.Select(OpenXmlRunEditor.GetRunText)));
        var needle = NormWs(selectedText);

        int resolved;
        // The offset is kept when the text already sits there exactly (ordinal comparison after
        // normalization).
        if (charOffset >= 0 &&
            charOffset + needle.Length <= paragraphText.Length &&
            string.Equals(paragraphText.Substring(charOffset, needle.Length), needle, StringComparison.Ordinal))
        {
            resolved = charOffset;
        }
        else
        {
            // Otherwise the first match at or after charOffset wins, else the first in the
            // paragraph; in "a b a b" with needle "a b" and offset 1 the text at 1 is " b ", so
            // the forward search resolves to 4.
            var nextOccurrence = (charOffset >= 0 && charOffset <= paragraphText.Length)
                ? paragraphText.IndexOf(needle, charOffset, StringComparison.Ordinal)
                : -1;
            var firstOccurrence = paragraphText.IndexOf(needle, StringComparison.Ordinal);
            resolved = nextOccurrence >= 0 ? nextOccurrence : firstOccurrence;
        }
        // If the text occurs nowhere, the original offset and length stand and the range check in
        // the caller decides.
        if (resolved >= 0)
        {
            charOffset = resolved;
            length = needle.Length;
        }
    }

    /// <summary>
    /// Applies bold/italic/underline toggles and colors to exactly the selected characters by
    /// splitting runs at both edges so the selection consists of whole runs, then editing those
    /// runs' properties.
    /// </summary>
    public void ApplyFormatting(
        Stream input,
        Stream output,
        int paragraphIndex,
        int charOffset,
        int length,
        string? selectedText,
        bool? toggleBold,
        bool? toggleItalic,
        bool? toggleUnderline,
        string? textColor,
        string? highlightColor)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(output);
        if (paragraphIndex < 0) throw new ArgumentOutOfRangeException(nameof(paragraphIndex));
        if (charOffset < 0) throw new ArgumentOutOfRangeException(nameof(charOffset));
        if (length <= 0) throw new ArgumentOutOfRangeException(nameof(length));

        var result = Rewrite(ReadAllBytes(input), wordDoc =>
        {
            var paragraph = ResolveParagraph(wordDoc, paragraphIndex);
            OpenXmlFieldUnlinker.UnlinkParagraphFields(paragraph);
            var runs = paragraph.Elements<Run>().ToList();

            // Same prefix sums as in ReplaceRunRange: starts[i] inclusive and ends[i] exclusive
            // for run i.
            var starts = new int[runs.Count];
            var ends = new int[runs.Count];
            var cum = 0;
            for (var i = 0; i < runs.Count; i++)
            {
                starts[i] = cum;
                ends[i] = cum + OpenXmlRunEditor.GetRunText(runs[i]).Length;
                cum = ends[i];
            }

            ReconcileSelection(runs, ref charOffset, ref length, selectedText);

            var rangeEnd = charOffset + length;
            if (rangeEnd > cum)
            {
                throw new InvalidOperationException($"Selection (offset {charOffset}, length {length}) extends past paragraph length {cum}.");
            }

            var firstRunIdx = RunOffsetHelper.FindRunIndex(starts, ends, charOffset);
            var lastRunIdx = RunOffsetHelper.FindRunIndex(starts, ends, rangeEnd - 1);
            if (firstRunIdx < 0 || lastRunIdx < 0)
            {
                throw new InvalidOperationException("Selection does not map to any run.");
            }

            // Single-run selection: the end is split first so the run keeps [0, localEnd); the
            // start split then yields the selected middle without re-basing localEnd. The code
            // uses SplitRunAt's returned run as the one beginning at the split point.
            if (firstRunIdx == lastRunIdx)
            {
                var run = runs[firstRunIdx];
                var localStart = charOffset - starts[firstRunIdx];
                var localEnd = rangeEnd - starts[firstRunIdx];
                // No split is needed when the selection reaches the run's end; for run "Hello
                // World", offset 6 and length 5 give localEnd 11, the full length.
                if (localEnd < OpenXmlRunEditor.GetRunText(run).Length)
                {
                    OpenXmlRunEditor.SplitRunAt(run, localEnd);
                }
                if (localStart > 0)
                {
                    var middle = OpenXmlRunEditor.SplitRunAt(run, localStart);
                    // Splitting inserted new runs, so the list is rebuilt and indices looked up by
                    // element identity rather than reused.
                    runs = paragraph.Elements<Run>().ToList();
                    firstRunIdx = runs.IndexOf(middle);
                    lastRunIdx = firstRunIdx;
                }
                else
                {
                    runs = paragraph.Elements<Run>().ToList();
                    firstRunIdx = runs.IndexOf(run);
                    lastRunIdx = firstRunIdx;
                }
            }
            else
            {
                // Multi-run selection: the last run is split at the selection end first, so
                // lastRun still holds the final selected characters and can be found again with
                // IndexOf after the first run is split.
                var lastRun = runs[lastRunIdx];
                var localEndInLast = rangeEnd - starts[lastRunIdx];
                if (localEndInLast < OpenXmlRunEditor.GetRunText(lastRun).Length)
                {
                    OpenXmlRunEditor.SplitRunAt(lastRun, localEndInLast);
                }

                var firstRun = runs[firstRunIdx];
                var localStart = charOffset - starts[firstRunIdx];
                if (localStart > 0)
                {
                    var middle = OpenXmlRunEditor.SplitRunAt(firstRun, localStart);
                    runs = paragraph.Elements<Run>().ToList();
                    firstRunIdx = runs.IndexOf(middle);
                }
                else
                {
                    runs = paragraph.Elements<Run>().ToList();
                    firstRunIdx = runs.IndexOf(firstRun);
                }
                runs = paragraph.Elements<Run>().ToList();
                lastRunIdx = runs.IndexOf(lastRun);
            }

            // The affected runs are the contiguous slice from the selection's first run to its
            // last in the rebuilt list.
            var affected = runs.Skip(firstRunIdx).Take(lastRunIdx - firstRunIdx + 1).ToList();
            if (affected.Count == 0)
            {
                throw new InvalidOperationException("Selection does not map to any run after boundary split.");
            }

            ApplyToggles(affected, toggleBold, toggleItalic, toggleUnderline, textColor, highlightColor);
        });
        output.Write(result, 0, result.Length);
    }

    /// <summary>
    /// Each toggle acts only when its flag is true; color arguments act when not null, where an
    /// empty string clears the property.
    /// </summary>
    private static void ApplyToggles(
        List<Run> affected,
        bool? toggleBold,
        bool? toggleItalic,
        bool? toggleUnderline,
        string? textColor,
        string? highlightColor)
    {
        // Toggle rule: if any affected run is not bold, all become bold, otherwise all become
        // explicitly non-bold; one bold and one plain run end up both bold.
        if (toggleBold == true)
        {
            var anyOff = !affected.All(r => IsOnOffSet(r.RunProperties?.Bold));
            foreach (var r in affected)
            {
                var props = EnsureRunProperties(r);
                props.Bold = new Bold { Val = anyOff ? OnOffValue.FromBoolean(true) : OnOffValue.FromBoolean(false) };
            }
        }

        if (toggleItalic == true)
        {
            var anyOff = !affected.All(r => IsOnOffSet(r.RunProperties?.Italic));
            foreach (var r in affected)
            {
                var props = EnsureRunProperties(r);
                props.Italic = new Italic { Val = anyOff ? OnOffValue.FromBoolean(true) : OnOffValue.FromBoolean(false) };
            }
        }

        // Underline counts as set unless missing or None; turning it on uses Single, turning it
        // off writes None rather than removing the element.
        if (toggleUnderline == true)
        {
            var anyOff = !affected.All(r => IsUnderlineSet(r.RunProperties));
            var value = anyOff ? UnderlineValues.Single : UnderlineValues.None;
            foreach (var r in affected)
            {
                var props = EnsureRunProperties(r);
                props.Underline = new Underline { Val = value };
            }
        }

        // A non-empty color must be "#RRGGBB" and is stored without "#"; an empty string removes
        // the color from runs that have properties.
        if (textColor is not null)
        {
            if (textColor.Length > 0)
            {
                var hex = ParseHexColor(textColor);
                foreach (var r in affected)
                {
                    var props = EnsureRunProperties(r);
                    props.Color = new Color { Val = hex };
                }
            }
            else
            {
                foreach (var r in affected)
                {
                    if (r.RunProperties is not null)
                    {
                        r.RunProperties.Color = null;
                    }
                }
            }
        }

        // Highlight accepts only a fixed named palette, so the requested RGB value is mapped to
        // the closest entry.
        if (highlightColor is not null)
        {
            if (highlightColor.Length > 0)
            {
                var hex = ParseHexColor(highlightColor);
                var nearest = NearestHighlightColor(hex);
                foreach (var r in affected)
                {
                    var props = EnsureRunProperties(r);
                    props.Highlight = new Highlight { Val = nearest };
                }
            }
            else
            {
                foreach (var r in affected)
                {
                    if (r.RunProperties is not null)
                    {
                        r.RunProperties.Highlight = null;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Creates and attaches empty run properties when the run has none, so setters below always
    /// have a target.
    /// </summary>
    private static RunProperties EnsureRunProperties(Run r) => r.RunProperties ??= new RunProperties();

    /// <summary>
    /// An on/off element present without a value counts as on; a missing element counts as off.
    /// </summary>
    private static bool IsOnOffSet(OnOffType? t) =>
        t is not null && (t.Val is null || t.Val.Value);

    private static bool IsUnderlineSet(RunProperties? rpr)
    {
        var u = rpr?.Underline;
        return u is not null && (u.Val is null || u.Val.Value != UnderlineValues.None);
    }

    /// <summary>
    /// Accepts only "#" plus six hex digits and returns them in upper case, so "#1a2b3c" becomes
    /// "1A2B3C"; anything else throws a DomainException.
    /// </summary>
    private static string ParseHexColor(string hex)
    {
        if (!HexColorRegex.IsMatch(hex))
        {
            throw new DomainException($"Invalid color value '{hex}'. Expected \"#RRGGBB\".");
        }
        return hex[1..].ToUpperInvariant();
    }

    private static readonly Regex HexColorRegex = new(@"^#[0-9A-Fa-f]{6}$", RegexOptions.Compiled);

    /// <summary>
    /// Named highlight values with their RGB components; entry order matters because ties in
    /// NearestHighlightColor keep the earlier entry.
    /// </summary>
    private static readonly (HighlightColorValues Value, int R, int G, int B)[] HighlightPalette =
    {
        (HighlightColorValues.Black, 0, 0, 0),
        (HighlightColorValues.Blue, 0, 0, 255),
        (HighlightColorValues.Cyan, 0, 255, 255),
        (HighlightColorValues.DarkBlue, 0, 0, 128),
        (HighlightColorValues.DarkCyan, 0, 128, 128),
        (HighlightColorValues.DarkGray, 128, 128, 128),
        (HighlightColorValues.DarkGreen, 0, 128, 0),
        (HighlightColorValues.DarkMagenta, 128, 0, 128),
        (HighlightColorValues.DarkRed, 128, 0, 0),
        (HighlightColorValues.DarkYellow, 128, 128, 0),
        (HighlightColorValues.Green, 0, 255, 0),
        (HighlightColorValues.LightGray, 192, 192, 192),
        (HighlightColorValues.Magenta, 255, 0, 255),
        (HighlightColorValues.Red, 255, 0, 0),
        (HighlightColorValues.White, 255, 255, 255),
        (HighlightColorValues.Yellow, 255, 255, 0)
    };

    /// <summary>
    /// Parses the six hex digits into R, G and B and returns the palette entry with the smallest
    /// squared distance; "FF8000" (255,128,0) is 16129 from both DarkYellow and Yellow, and
    /// DarkYellow wins because the strict &lt; keeps the first.
    /// </summary>
    internal static HighlightColorValues NearestHighlightColor(string sixHexDigits)
    {
        var r = Convert.ToInt32(sixHexDigits.Substring(0, 2), 16);
        var g = Convert.ToInt32(sixHexDigits.Substring(2, 2), 16);
        var b = Convert.ToInt32(sixHexDigits.Substring(4, 2), 16);

        var best = HighlightPalette[0].Value;
        var bestDistance = long.MaxValue;
        foreach (var entry in HighlightPalette)
        {
            var dr = entry.R - r;
            var dg = entry.G - g;
            var db = entry.B - b;
            var distance = (long)dr * dr + (long)dg * dg + (long)db * db;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = entry.Value;
            }
        }
        return best;
    }

    /// <summary>
    /// Renames every marker using oldKey to newKey across body, header and footer paragraphs,
    /// keeping brace count, type prefix and dotted suffix; blank or equal keys or a missing file
    /// return without change.
    /// </summary>
    public void RenameMarkerKey(string path, string oldKey, string newKey)
    {
        if (string.IsNullOrWhiteSpace(oldKey) || string.IsNullOrWhiteSpace(newKey) ||
            string.Equals(oldKey, newKey, StringComparison.Ordinal) || !File.Exists(path))
        {
            return;
        }

        var pattern = BuildMarkerPattern(oldKey);
        // The file is opened for editing in place; it is saved only when a paragraph actually
        // contained a match.
        using var wordDoc = WordprocessingDocument.Open(path, isEditable: true);
        var mainPart = wordDoc.MainDocumentPart;
        if (mainPart is null)
        {
            return;
        }

        var changed = false;
        foreach (var paragraph in AllParagraphs(mainPart))
        {
            if (RenameInParagraph(paragraph, pattern, newKey))
            {
                changed = true;
            }
        }

        if (changed)
        {
            wordDoc.Save();
        }
    }

    /// <summary>
    /// Deletes every marker using key and returns whether the file changed; with
    /// removeRepeaterTable, any table whose run text contains the marker is deleted whole.
    /// </summary>
    public bool RemoveMarker(string path, string key, bool removeRepeaterTable)
    {
        if (string.IsNullOrWhiteSpace(key) || !File.Exists(path))
        {
            return false;
        }

        var pattern = BuildMarkerPattern(key);
        using var wordDoc = WordprocessingDocument.Open(path, isEditable: true);
        var mainPart = wordDoc.MainDocumentPart;
        if (mainPart is null)
        {
            return false;
        }

        var changed = false;

        // Tables are handled before paragraphs so that the paragraph list, built afterwards, no
        // longer includes paragraphs of removed tables.
        if (removeRepeaterTable)
        {
            foreach (var table in AllTables(mainPart))
            {
                var text = string.Concat(table.Descendants<Run>().Select(OpenXmlRunEditor.GetRunText));
                if (pattern.IsMatch(text))
                {
                    table.Remove();
                    changed = true;
                }
            }
        }

        foreach (var paragraph in AllParagraphs(mainPart))
        {
            if (BlankMarkerInParagraph(paragraph, pattern))
            {
                changed = true;
            }
        }

        if (changed)
        {
            wordDoc.Save();
        }
        return changed;
    }

    /// <summary>
    /// Groups: 1 opening braces (one or two), 2 optional type prefix, 3 the escaped key, 4 optional
    /// dotted name, 5 closing braces. Brace counts are matched independently, case is ignored, and
    /// a longer key that only starts with key does not match because a dot or closing brace must
    /// follow.
    /// </summary>
    private static Regex BuildMarkerPattern(string key)
        => new(
            @"(\{{1,2})(?:(text|textarea|number|date|select|boolean|currency|repeat):)?(" + Regex.Escape(key) + @")((?:\.[a-zA-Z_][a-zA-Z0-9_]*)?)(\}{1,2})",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Collects paragraphs at any depth, including inside tables, from the body and every header
    /// and footer part; no other parts are scanned.
    /// </summary>
    private static List<Paragraph> AllParagraphs(MainDocumentPart mainPart)
    {
        var paragraphs = new List<Paragraph>();
        paragraphs.AddRange(mainPart.Document.Body!.Descendants<Paragraph>());
        foreach (var header in mainPart.HeaderParts)
        {
            paragraphs.AddRange(header.Header.Descendants<Paragraph>());
        }
        foreach (var footer in mainPart.FooterParts)
        {
            paragraphs.AddRange(footer.Footer.Descendants<Paragraph>());
        }
        return paragraphs;
    }

    /// <summary>
    /// Same scope as AllParagraphs but for tables, nested ones included.
    /// </summary>
    private static List<Table> AllTables(MainDocumentPart mainPart)
    {
        var tables = new List<Table>();
        tables.AddRange(mainPart.Document.Body!.Descendants<Table>());
        foreach (var header in mainPart.HeaderParts)
        {
            tables.AddRange(header.Header.Descendants<Table>());
        }
        foreach (var footer in mainPart.FooterParts)
        {
            tables.AddRange(footer.Footer.Descendants<Table>());
        }
        return tables;
    }

    /// <summary>
    /// Rebuilds each match with newKey in group 3's place: for newKey "Begin", "{{date:start.day}}"
    /// becomes "{{date:Begin.day}}".
    /// </summary>
    private static bool RenameInParagraph(Paragraph paragraph, Regex pattern, string newKey)
        => RewriteMatchesInParagraph(paragraph, pattern,
            m => m.Groups[1].Value + (m.Groups[2].Success ? m.Groups[2].Value + ":" : string.Empty) + newKey + m.Groups[4].Value + m.Groups[5].Value);

    private static bool BlankMarkerInParagraph(Paragraph paragraph, Regex pattern)
        => RewriteMatchesInParagraph(paragraph, pattern, _ => string.Empty);

    /// <summary>
    /// Runs pattern over the paragraph's concatenated run text and replaces each match with
    /// buildReplacement's text while keeping text outside the match and its run formatting; returns
    /// true when any match was found.
    /// </summary>
    private static bool RewriteMatchesInParagraph(Paragraph paragraph, Regex pattern, Func<Match, string> buildReplacement)
    {
        var runs = paragraph.Elements<Run>().ToList();
        if (runs.Count == 0)
        {
            return false;
        }

        var starts = new int[runs.Count];
        var ends = new int[runs.Count];
        var cum = 0;
        for (var i = 0; i < runs.Count; i++)
        {
            starts[i] = cum;
            ends[i] = cum + OpenXmlRunEditor.GetRunText(runs[i]).Length;
            cum = ends[i];
        }

        // Matches are found on the same concatenation the offset arrays describe, so match indices
        // line up with starts and ends.
        var text = string.Concat(runs.Select(OpenXmlRunEditor.GetRunText));
        var matches = pattern.Matches(text);
        if (matches.Count == 0)
        {
            return false;
        }

        // Matches are handled from last to first: editing a later match leaves text before it
        // untouched, so earlier matches' offsets, computed once, stay valid.
        for (var m = matches.Count - 1; m >= 0; m--)
        {
            var match = matches[m];
            var replacement = buildReplacement(match);

            var firstIdx = RunOffsetHelper.FindRunIndex(starts, ends, match.Index);
            var lastIdx = RunOffsetHelper.FindRunIndex(starts, ends, match.Index + match.Length - 1);
            if (firstIdx < 0 || lastIdx < 0)
            {
                continue;
            }

            var firstRun = runs[firstIdx];
            var lastRun = runs[lastIdx];
            var localStart = match.Index - starts[firstIdx];
            var localEnd = match.Index + match.Length - starts[lastIdx];

            // A match inside one run is rebuilt in place: head, replacement text, tail, all in the
            // same run and formatting.
            if (firstIdx == lastIdx)
            {
                var segments = OpenXmlRunEditor.SplitRunChildrenAt(firstRun, localStart, localEnd);
                var kept = new List<OpenXmlElement>(segments[0]);
                if (replacement.Length > 0)
                {
                    kept.Add(new Text(replacement) { Space = SpaceProcessingModeValues.Preserve });
                }
                kept.AddRange(segments[2]);
                OpenXmlRunEditor.ReplaceRunContent(firstRun, kept);
                if (OpenXmlRunEditor.IsEmpty(firstRun))
                {
                    firstRun.Remove();
                }
                continue;
            }

            // A match spanning runs puts the replacement in the first run after its head, keeps
            // only the tail in the last run and removes runs in between.
            var head = new List<OpenXmlElement>(OpenXmlRunEditor.SplitRunChildrenAt(firstRun, localStart)[0]);
            if (replacement.Length > 0)
            {
                head.Add(new Text(replacement) { Space = SpaceProcessingModeValues.Preserve });
            }
            OpenXmlRunEditor.ReplaceRunContent(firstRun, head);

            var tail = OpenXmlRunEditor.SplitRunChildrenAt(lastRun, localEnd)[1];
            OpenXmlRunEditor.ReplaceRunContent(lastRun, tail);

            for (var i = firstIdx + 1; i <= lastIdx - 1; i++)
            {
                runs[i].Remove();
            }

            if (OpenXmlRunEditor.IsEmpty(firstRun))
            {
                firstRun.Remove();
            }

            if (OpenXmlRunEditor.IsEmpty(lastRun))
            {
                lastRun.Remove();
            }
        }

        return true;
    }

    /// <summary>
    /// Turns one row of a body table into a repeater template: chosen cells get
    /// `{rootKey.columnKey}` markers and every row except the first and the chosen data row is
    /// removed.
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

        var result = Rewrite(ReadAllBytes(input), wordDoc =>
        {
            var tables = OpenXmlDocxEnumerator.Tables(wordDoc);
            if (tableIndex >= tables.Count)
            {
                throw new DomainException($"Table index {tableIndex} is out of range (document contains {tables.Count} tables).");
            }
            var table = tables[tableIndex];

            ValidateTableEligibility(table, tableIndex);

            var rows = table.Elements<TableRow>().ToList();
            if (dataRowIndex >= rows.Count)
            {
                throw new DomainException($"Row index {dataRowIndex} is out of range (table has {rows.Count} rows).");
            }

            var cellList = rows[dataRowIndex].Elements<TableCell>().ToList();
            // All cell mappings are validated before any cell is written, so a bad index or blank
            // column key throws before the table is changed.
            foreach (var (cellIndex, columnKey) in cells)
            {
                if (cellIndex < 0 || cellIndex >= cellList.Count)
                {
                    throw new DomainException($"Cell index {cellIndex} is out of range (row has {cellList.Count} cells).");
                }
                if (string.IsNullOrWhiteSpace(columnKey))
                {
                    throw new DomainException("Column key must not be empty.");
                }
            }

            foreach (var (cellIndex, columnKey) in cells)
            {
                var cell = cellList[cellIndex];
                // For rootKey "items" and column "price" the cell receives "{items.price}".
                var markerText = "{" + rootKey + "." + columnKey + "}";
                WriteCellMarker(cell, markerText);
            }

            // Row 0 is kept as the header row; with five rows and dataRowIndex 2, rows 1, 3 and 4
            // are removed, and with dataRowIndex 0 only row 0 remains.
            for (var r = rows.Count - 1; r >= 0; r--)
            {
                if (r != 0 && r != dataRowIndex)
                {
                    rows[r].Remove();
                }
            }
        });

        output.Write(result, 0, result.Length);
    }

    /// <summary>
    /// Replaces a cell's text with one marker run in its first paragraph; paragraphs and their
    /// properties stay, only runs are removed. A cell with no paragraph is left unchanged.
    /// </summary>
    private static void WriteCellMarker(TableCell cell, string markerText)
    {
        var paragraph = cell.Elements<Paragraph>().FirstOrDefault();
        if (paragraph is null)
        {
            return;
        }

        // The first existing run is captured before runs are removed so the marker run can be
        // built from it as a template; it may be null when the paragraph has no runs.
        var referenceRun = paragraph.Elements<Run>().FirstOrDefault();

        foreach (var p in cell.Elements<Paragraph>().ToList())
        {
            foreach (var run in p.Elements<Run>().ToList())
            {
                run.Remove();
            }
        }

        var runNew = OpenXmlRunEditor.NewTokenRun(referenceRun, markerText);
        paragraph.Append(runNew);
    }

    /// <summary>
    /// Rejects header/footer tables, nested tables and tables flagged 'U' or 'M' by ComputeFlag, in
    /// that order; any other flag passes.
    /// </summary>
    internal static void ValidateTableEligibility(Table table, int tableIndex)
    {
        if (!OpenXmlTableEligibilityHelper.IsBodyTable(table))
        {
            throw new DomainException($"Table {tableIndex} is in a header or footer section and is not eligible for repeater conversion.");
        }
        if (table.Ancestors<Table>().Any())
        {
            throw new DomainException($"Table {tableIndex} is nested inside another table and is not eligible for repeater conversion.");
        }

        var flag = OpenXmlTableEligibilityHelper.ComputeFlag(table);
        if (flag == 'U')
        {
            throw new DomainException($"Table {tableIndex} contains merged cells or uneven row widths and is not eligible for repeater conversion.");
        }
        if (flag == 'M')
        {
            throw new DomainException($"Table {tableIndex} already contains marker(s) and cannot be converted again. Use the column editor to modify an existing repeater.");
        }
    }

    /// <summary>
    /// The index refers to OpenXmlDocxEnumerator's paragraph list; negative values are rejected by
    /// the callers before this is reached.
    /// </summary>
    private static Paragraph ResolveParagraph(WordprocessingDocument wordDoc, int paragraphIndex)
    {
        var paragraphs = OpenXmlDocxEnumerator.Paragraphs(wordDoc);
        if (paragraphIndex >= paragraphs.Count)
        {
            throw new InvalidOperationException($"Paragraph index {paragraphIndex} out of range ({paragraphs.Count} paragraphs).");
        }
        return paragraphs[paragraphIndex];
    }

    /// <summary>
    /// Applies mutate to an in-memory copy of the document and returns the saved bytes.
    /// </summary>
    private static byte[] Rewrite(byte[] originalBytes, Action<WordprocessingDocument> mutate)
    {
        using var ms = new MemoryStream();
        // Copying into a default MemoryStream gives a growable stream, which the package needs
        // when saved parts grow.
        ms.Write(originalBytes, 0, originalBytes.Length);
        ms.Position = 0;

        // Disposing the document at the end of this block flushes the package into ms, which is
        // why ToArray is called only after it.
        using (var wordDoc = WordprocessingDocument.Open(ms, isEditable: true))
        {
            mutate(wordDoc);
            var mainPart = wordDoc.MainDocumentPart!;
            mainPart.Document.Save();
            // Header and footer parts are saved as well, since the mutations may reach paragraphs
            // or tables in them.
            foreach (var headerPart in mainPart.HeaderParts)
            {
                headerPart.Header.Save();
            }
            foreach (var footerPart in mainPart.FooterParts)
            {
                footerPart.Footer.Save();
            }
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Copies from the stream's current position to its end.
    /// </summary>
    private static byte[] ReadAllBytes(Stream stream)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }
}
