using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace MeldaRo.Infrastructure.Templates;

/// <summary>
/// Helpers for editing OpenXml runs whose text is held by multiple atom
/// elements (Text + Break + Tab + ...). These helpers let callers detect,
/// count, and replace content while preserving atom structure.
/// </summary>
internal static class OpenXmlRunEditor
{
    /// <summary>
    /// Converts an atom child into its text rendering: <c>Text.Text</c>
    /// verbatim, <c>Break</c> as <c>"\n"</c>, <c>CarriageReturn</c> as
    /// <c>"\r"</c>, <c>TabChar</c> as <c>"\t"</c>, the hyphen atoms as their
    /// hyphen characters, and anything else as <c>""</c>.
    /// </summary>
    public static string AtomText(OpenXmlElement child) => child switch
    {
        DocumentFormat.OpenXml.Wordprocessing.Text t => t.Text,
        TabChar => "\t",
        DocumentFormat.OpenXml.Wordprocessing.Break => "\n",
        CarriageReturn => "\r",
        NoBreakHyphen => "‑",
        SoftHyphen => "\u00AD",
        _ => string.Empty,
    };

    /// <summary>True for the run-child atoms that carry rendered text.</summary>
    public static bool IsContentAtom(OpenXmlElement e) =>
        e is DocumentFormat.OpenXml.Wordprocessing.Text
        or TabChar
        or DocumentFormat.OpenXml.Wordprocessing.Break
        or CarriageReturn
        or NoBreakHyphen
        or SoftHyphen;

    /// <summary>A run's rendered text — every atom in document order.</summary>
    public static string GetRunText(Run run) =>
        string.Concat(run.ChildElements.Select(AtomText));

    /// <summary>True when the run has no text-carrying atoms.</summary>
    public static bool IsEmpty(Run run) =>
        !run.ChildElements.Any(IsContentAtom);

    /// <summary>
    /// Splits a run's content-atom sequence (document order) into
    /// consecutive chunks at the given rendered-text offsets: chunk N covers
    /// [cutPoints[N-1], cutPoints[N]). Zero-length chunks come back empty.
    /// Non-content children — RunProperties in particular — are skipped.
    /// Pure: never modifies <paramref name="run"/>.
    /// </summary>
    public static List<List<OpenXmlElement>> SplitRunChildrenAt(Run run, params IReadOnlyList<int> cutPoints)
    {
        // Worked example: text "abcdef" in one Text atom with cuts [2, 4] gives three chunks "ab",
        // "cd", "ef"; cuts [0] give an empty first chunk and then the whole content.
        var chunks = new List<List<OpenXmlElement>>();
        var current = new List<OpenXmlElement>();
        var pos = 0;
        var cutIndex = 0;

        // Leading cuts at offset 0 produce empty leading chunks, in order.
        while (cutIndex < cutPoints.Count && cutPoints[cutIndex] == 0)
        {
            chunks.Add(current);
            current = new List<OpenXmlElement>();
            cutIndex++;
        }

        // ToList snapshots the atom sequence; Text atoms are rebuilt as new elements and other
        // atoms are deep-cloned, so the run itself is never touched.
        foreach (var child in run.ChildElements.Where(IsContentAtom).ToList())
        {
            if (child is DocumentFormat.OpenXml.Wordprocessing.Text text)
            {
                var textValue = text.Text;
                var textStart = pos;
                var sliceFrom = 0;
                // Only cuts strictly inside the atom are handled here; a cut at its end is left to
                // the loop after the branch, so no empty slice is created for it.
                while (cutIndex < cutPoints.Count
                    && cutPoints[cutIndex] > textStart
                    && cutPoints[cutIndex] < textStart + textValue.Length)
                {
                    var local = cutPoints[cutIndex] - textStart;
                    // Two equal cut offsets leave local equal to sliceFrom, so no zero-length Text
                    // is added and the chunk stays empty.
                    if (local > sliceFrom)
                    {
                        // Space is set to Preserve because splitting can leave leading or trailing
                        // spaces that Word would otherwise drop.
                        current.Add(new DocumentFormat.OpenXml.Wordprocessing.Text(textValue[sliceFrom..local])
                        {
                            Space = SpaceProcessingModeValues.Preserve,
                        });
                    }
                    chunks.Add(current);
                    current = new List<OpenXmlElement>();
                    sliceFrom = local;
                    cutIndex++;
                }
                if (sliceFrom < textValue.Length)
                {
                    current.Add(new DocumentFormat.OpenXml.Wordprocessing.Text(textValue[sliceFrom..])
                    {
                        Space = SpaceProcessingModeValues.Preserve,
                    });
                }
                // pos advances by the full atom length whatever slicing happened, so it always
                // equals the rendered offset of the next atom.
                pos += textValue.Length;
            }
            else
            {
                // A non-text atom renders as exactly one character, so a cut
                // may land on either side of it but never inside it.
                current.Add(child.CloneNode(true));
                pos += 1;
            }

            // A cut at the end of a Text atom (or after a non-text atom)
            // sits at pos — close those chunks and start a fresh one.
            while (cutIndex < cutPoints.Count && cutPoints[cutIndex] == pos)
            {
                chunks.Add(current);
                current = new List<OpenXmlElement>();
                cutIndex++;
            }
        }

        // The final chunk is always added, so the result holds cutPoints.Count + 1 chunks when
        // every cut falls within the text length; a cut past the end is never consumed and yields
        // fewer chunks.
        chunks.Add(current);
        return chunks;
    }

    /// <summary>
    /// Replaces every content atom in a run: removes them all, then
    /// appends <paramref name="newChildren"/> as given.
    /// RunProperties and any non-content children are left alone.
    /// </summary>
    public static void ReplaceRunContent(Run run, IEnumerable<OpenXmlElement> newChildren)
    {
        // ToList is needed because Remove changes ChildElements while it is being enumerated.
        foreach (var child in run.ChildElements.Where(IsContentAtom).ToList())
        {
            child.Remove();
        }

        foreach (var child in newChildren)
        {
            // Append attaches each child as given, so the elements must not already have a parent;
            // chunks from SplitRunChildrenAt are detached copies.
            run.Append(child);
        }
    }

    /// <summary>
    /// Creates a fresh run carrying a clone of the donor's
    /// RunProperties (or none when the donor had none). When
    /// <paramref name="forceInvisible"/> is set (marker/highlight
    /// tokens), both FontSize and FontSizeComplexScript are
    /// pinned to 0.
    /// </summary>
    public static Run NewRunLike(Run donor, bool forceInvisible = false)
    {
        var run = new Run();
        if (donor?.RunProperties is not null)
        {
            // The properties are deep-cloned so that later edits to the new run's formatting never
            // reach the donor.
            run.RunProperties = (RunProperties)donor.RunProperties.CloneNode(true);
        }
        if (forceInvisible)
        {
            // A donor without RunProperties still gets a fresh properties element so the zero
            // sizes can be set.
            run.RunProperties ??= new RunProperties();
            run.RunProperties.FontSize = new FontSize { Val = "0" };
            run.RunProperties.FontSizeComplexScript = new FontSizeComplexScript { Val = "0" };
        }
        return run;
    }

    /// <summary>
    /// Creates a fresh run carrying <paramref name="text"/>, styled like
    /// <paramref name="donor"/> (when non-null) and preserving whitespace.
    /// When <paramref name="forceInvisible"/> is set (marker/highlight
    /// tokens), FontSize and FontSizeComplexScript are pinned to 0 via
    /// <see cref="NewRunLike"/>.
    /// </summary>
    public static Run NewTokenRun(Run donor, string text, bool forceInvisible = false)
    {
        var run = NewRunLike(donor, forceInvisible);
        run.Append(new DocumentFormat.OpenXml.Wordprocessing.Text(text)
        {
            Space = SpaceProcessingModeValues.Preserve,
        });
        return run;
    }

    /// <summary>
    /// Splits <paramref name="run"/> at the rendered-text offset
    /// <paramref name="splitAt"/> into two runs sharing the original
    /// RunProperties; the second is inserted immediately after the first
    /// and returned.
    /// </summary>
    public static Run SplitRunAt(Run run, int splitAt)
    {
        // With a single cut there are two chunks when splitAt lies between 0 and the text length;
        // a larger splitAt yields one chunk and chunks[1] throws.
        var chunks = SplitRunChildrenAt(run, [splitAt]);
        var firstChildren = chunks[0];
        var secondChildren = chunks[1];

        ReplaceRunContent(run, firstChildren);

        // The second run clones the properties of run, so both halves share the same formatting.
        var second = NewRunLike(run);
        ReplaceRunContent(second, secondChildren);
        // The new run is inserted straight after the original so the document order of the text
        // stays unchanged.
        run.InsertAfterSelf(second);
        return second;
    }
}
