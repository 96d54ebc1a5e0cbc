using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Linq;
using FieldCharValues = DocumentFormat.OpenXml.Wordprocessing.FieldCharValues;

namespace MeldaRo.Infrastructure.Templates;

/// <summary>
/// Bỏ liên kết field trong paragraph trước khi thao tác text (avoid <c>w:instrText</c> text in output).
/// </summary>
internal static class OpenXmlFieldUnlinker
{
    /// <summary>
    /// <para><c>&lt;w:fldSimple w:instr="..."&gt;…children…&lt;/w:fldSimple&gt;</c> — replace field-simple
    /// by its children directly (and any nested <c>w:fldSimple</c> recursively)</para>
    /// <para><c>&lt;w:fldChar w:fldCharType="begin"&gt;</c> / <c>separate</c> / <c>end</c> run triples —
    /// strip them so the instruction text do not appear as literal text</para>
    /// </summary>
    public static bool UnlinkParagraphFields(Paragraph paragraph)
    {
        bool changed = false;

        // Unwrap w:fldSimple: replace <w:fldSimple w:instr="..."> container by its child nodes
        foreach (var simpleField in paragraph.Elements<SimpleField>().ToList())
        {
            UnwrapSimpleField(simpleField);
            changed = true;
        }

        // Collapse complex field: begin -> instrText ... separate -> display ... end
        if (CollapseComplexFields(paragraph))
            changed = true;

        return changed;
    }

    /// <summary>
    /// Replace a SimpleField by its children directly (and any nested SimpleField recursively)
    /// </summary>
    private static void UnwrapSimpleField(SimpleField simpleField)
    {
        // Nested fields are unwrapped first, so their content is already flattened when it moves
        // up.
        foreach (var nested in simpleField.Elements<SimpleField>().ToList())
            UnwrapSimpleField(nested);

        // Replace container <w:fldSimple> with children directly
        OpenXmlElement insertAfter = simpleField;
        // Each child is inserted after the one before it, which keeps the original order.
        foreach (var child in simpleField.ChildElements.ToList())
        {
            child.Remove();
            insertAfter.InsertAfterSelf(child);
            insertAfter = child;
        }
        simpleField.Remove();
    }

    /// <summary>
    /// Collapse complex field: begin -> instrText ... separate -> display ... end
    /// </summary>
    private static bool CollapseComplexFields(Paragraph paragraph)
    {
        // A complex field's display runs are kept and everything else is removed; each open field
        // has its own state, innermost on top, popped at its end, so several fields in a row and
        // fields nested in another's instruction or display are each collapsed.
        var states = new Stack<int>(); // 1=inside field (instrText), 2=after separate (display)
        bool hasRemoved = false;

        // Looks only at direct children, so fields inside hyperlinks or other wrappers are left
        // alone.
        foreach (var element in paragraph.ChildElements.ToList())
        {
            var fieldChar = GetFieldCharType(element);
            switch (states.Count == 0 ? 0 : states.Peek())
            {
                case 0 or 1 or 2 when fieldChar == FieldCharValues.Begin:
                    element.Remove();
                    states.Push(1);
                    // The return value turns true only when a begin marker is found.
                    hasRemoved = true;
                    break;
                case 1 when fieldChar == FieldCharValues.Separate:
                    element.Remove();
                    // The display of a field nested in another's instruction goes with that
                    // instruction.
                    states.Pop();
                    states.Push(states.Contains(1) ? 1 : 2);
                    break;
                case 1 when fieldChar == FieldCharValues.End:
                    element.Remove();
                    states.Pop();
                    break;
                // Every run between begin and separate or end is removed, including runs without
                // instrText.
                case 1:
                    element.Remove(); // instrText hoặc run rỗng trong instruction
                    break;
                case 2 when fieldChar == FieldCharValues.End:
                    element.Remove();
                    states.Pop();
                    break;
            }
        }

        return hasRemoved;
    }

    private static FieldCharValues? GetFieldCharType(OpenXmlElement element)
    {
        // Only the first fldChar in a run counts, and non-run children read as null.
        if (element is not Run run) return null;
        return run.Elements<FieldChar>().FirstOrDefault()?.FieldCharType?.Value;
    }
}
