/*
 * Splits a Word package into stories: body slices ending at each section break, plus the header
 * and footer parts that each section's properties reference. Stories reads the body's direct
 * children once and records section-break positions. For each section it adds that section's
 * header and footer stories before its body slice, then adds any trailing content as a
 * section-less body story. Paragraphs and Tables flatten every story's roots, reaching into tables
 * and other containers.
 */
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using System.Linq;

namespace MeldaRo.Infrastructure.Templates;

/// <summary>Vùng WordprocessingML chứa paragraph (body, header/footer, ...).</summary>
internal enum DocxStoryKind
{
    Body,
    HeaderPrimary,
    HeaderEven,
    HeaderFirst,
    FooterPrimary,
    FooterEven,
    FooterFirst
}

/// <summary>
/// Một phần nội dung thao tác độc lập trong package DOCX (không dùng Body cho header/footer).
/// <paramref name="ContentRoots"/> là các phần tử gốc trực tiếp của story;
/// <see cref="Paragraphs"/> đi sâu cả bên trong table con.
/// </summary>
internal sealed record DocxStory(
    DocxStoryKind Kind,
    OpenXmlPart? Part,
    IReadOnlyList<OpenXmlElement> ContentRoots,
    SectionProperties? OwningSectPr = null)
{
    /// <summary>
    /// Computed lazily on every access. A root that is itself a paragraph is yielded alone. Any
    /// other root is searched for its descendant paragraphs, which includes the paragraphs in table
    /// cells.
    /// </summary>
    public IEnumerable<Paragraph> Paragraphs => OpenXmlDocxEnumerator.ParagraphsIn(ContentRoots);
    public IEnumerable<Table> Tables => OpenXmlDocxEnumerator.TablesIn(ContentRoots);
}

/// <summary>Enumerate story, paragraph và table — body, header/footer và section khác nhau.</summary>
internal static partial class OpenXmlDocxEnumerator
{
    public static IReadOnlyList<DocxStory> Stories(WordprocessingDocument doc)
    {
        // Throws when the package has no main part or the document has no body.
        var mainPart = doc.MainDocumentPart ?? throw new InvalidOperationException("Document has no MainDocumentPart.");
        var body = mainPart.Document.Body ?? throw new InvalidOperationException("Document has no Body.");
        var bodyChildren = body.ChildElements.ToList();

        // Section mid-document: paragraph có SectionProperties (sectPr trong pPr) hoặc body có sectPr cuối cùng.
        var sections = new List<(SectionProperties Properties, int Index)>();
        // A paragraph carrying sectPr in its pPr ends a section that includes that paragraph. A
        // sectPr that is a direct body child ends one too. Example: [P0, P1(sectPr), T2, P3,
        // sectPr4] gives section ends at indexes 1 and 4.
        for (var i = 0; i < bodyChildren.Count; i++)
        {
            if (bodyChildren[i] is Paragraph p && p.ParagraphProperties?.SectionProperties is { } mid)
                sections.Add((mid, i));
            else if (bodyChildren[i] is SectionProperties tail)
                sections.Add((tail, i));
        }

        var stories = new List<DocxStory>();
        // Without any section break, the whole body becomes one story and no header or footer
        // stories are produced.
        if (sections.Count == 0)
        {
            stories.Add(new DocxStory(DocxStoryKind.Body, null, bodyChildren, null));
            return stories;
        }

        var sliceStart = 0;
        foreach (var (sectPr, sectEnd) in sections)
        {
            foreach (var child in sectPr.ChildElements)
            {
                if (child is HeaderReference hr)
                {
                    // A reference is skipped when ResolvePart gives null or a part without a
                    // Header. A part referenced by several sections yields one story per
                    // referencing section.
                    var part = ResolvePart<HeaderPart>(mainPart, hr.Id?.Value);
                    if (part?.Header is null) continue;
                    var kind = KindOf(hr.Type, isHeader: true);
                    stories.Add(new DocxStory(kind, part, part.Header.ChildElements.ToList(), sectPr));
                }
                else if (child is FooterReference fr)
                {
                    var part = ResolvePart<FooterPart>(mainPart, fr.Id?.Value);
                    if (part?.Footer is null) continue;
                    var kind = KindOf(fr.Type, isHeader: false);
                    stories.Add(new DocxStory(kind, part, part.Footer.ChildElements.ToList(), sectPr));
                }
            }

            // The slice is inclusive of the break element. In the example above the slices are
            // 0..1 (count 2) and 2..4 (count 3). sliceStart then becomes 5, which equals Count.
            var slice = bodyChildren.GetRange(sliceStart, sectEnd - sliceStart + 1);
            stories.Add(new DocxStory(DocxStoryKind.Body, null, slice, sectPr));
            sliceStart = sectEnd + 1;
        }

        // Content after the last paragraph-level break, when the body has no tail sectPr, becomes
        // a body story with OwningSectPr null.
        if (sliceStart < bodyChildren.Count)
        {
            stories.Add(new DocxStory(DocxStoryKind.Body, null,
                bodyChildren.GetRange(sliceStart, bodyChildren.Count - sliceStart), null));
        }

        return stories;
    }

    /// <summary>
    /// Stories is rebuilt on each call and the result is copied into a list.
    /// </summary>
    public static IReadOnlyList<Paragraph> Paragraphs(WordprocessingDocument doc)
        => Stories(doc).SelectMany(s => s.Paragraphs).ToList();

    public static IReadOnlyList<Table> Tables(WordprocessingDocument doc)
        => Stories(doc).SelectMany(s => s.Tables).ToList();

    internal static IEnumerable<Paragraph> ParagraphsIn(IEnumerable<OpenXmlElement> roots)
    {
        foreach (var root in roots)
        {
            if (root is Paragraph p) { yield return p; continue; }
            foreach (var descendant in root.Descendants<Paragraph>())
                yield return descendant;
        }
    }

    internal static IEnumerable<Table> TablesIn(IEnumerable<OpenXmlElement> roots)
    {
        foreach (var root in roots)
        {
            // A top-level table is yielded before its nested tables. A non-table root yields all
            // of its descendant tables in document order.
            if (root is Table t)
            {
                yield return t;
                foreach (var nested in t.Descendants<Table>())
                    yield return nested;
                continue;
            }
            foreach (var nested in root.Descendants<Table>())
                yield return nested;
        }
    }

    private static DocxStoryKind KindOf(DocumentFormat.OpenXml.EnumValue<HeaderFooterValues>? type, bool isHeader)
    {
        // Only the attribute text "even" and "first" select those kinds. Any other value, or a
        // missing type, maps to the primary header or footer.
        var name = type?.InnerText;
        if (isHeader)
        {
            return name switch
            {
                "even" => DocxStoryKind.HeaderEven,
                "first" => DocxStoryKind.HeaderFirst,
                _ => DocxStoryKind.HeaderPrimary
            };
        }
        return name switch
        {
            "even" => DocxStoryKind.FooterEven,
            "first" => DocxStoryKind.FooterFirst,
            _ => DocxStoryKind.FooterPrimary
        };
    }
}
