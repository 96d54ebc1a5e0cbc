// Stand-in for Clippit's DocumentBuilder, ISource and Source (Clippit cannot be had here).
// What it does: merges .docx packages with DocumentFormat.OpenXml. The first source is the base
// (its parts, styles, numbering, settings, fonts and theme are kept as they are); the body of each
// further source is appended to it. With keepSections the appended part keeps its own sections:
// the section that was last in the result so far is carried into the pPr of its last paragraph
// (a new empty paragraph when that part ends with a table),
// and the appended part's final sectPr becomes the new final one. Every relationship id in the
// appended content (images, charts, embedded objects, hyperlinks, and the header/footer parts its
// sectPr elements reference) is resolved against the source and the part or external relationship
// is copied into the result under a new id; copied parts bring the parts they reference with them.
// The lists the appended content numbers directly (w:numPr/w:numId) are copied into the base's
// numbering part as new w:num/w:abstractNum entries, so each part's lists count on their own.
// Drawing ids (wp:docPr) in the body are renumbered so they stay unique.
// What it does not do: styles stay the base's (styles the base lacks are added by id; a list that
// comes from a paragraph style uses the base's numbering); footnotes, endnotes, comments, settings
// and picture bullets are not merged (such references resolve against the base's parts, which
// suits parts cut from one template); bookmark names and ids are left as they are; without
// keepSections the part's own sections are dropped and its content continues the result's last
// section. Only the members MeldaRo calls.
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using DocProperties = DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties;

namespace Clippit.Word;

/// <summary>A source document for <see cref="DocumentBuilder"/>.</summary>
public interface ISource
{
}

public class Source : ISource
{
    public Source(WmlDocument source, bool keepSections)
    {
        ArgumentNullException.ThrowIfNull(source);
        WmlDocument = source;
        KeepSections = keepSections;
    }

    internal WmlDocument WmlDocument { get; }

    internal bool KeepSections { get; }
}

public static class DocumentBuilder
{
    private const string RelationshipsNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string VmlOfficeNs = "urn:schemas-microsoft-com:office:office";

    public static WmlDocument BuildDocument(List<ISource> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        if (sources.Count == 0)
            throw new ArgumentException("At least one source is required.", nameof(sources));
        var list = sources
            .Select(s => s as Source
                ?? throw new ArgumentException("Every source must be a Clippit.Word.Source.", nameof(sources)))
            .ToList();

        var first = list[0].WmlDocument;
        using var output = new MemoryStream();
        output.Write(first.DocumentByteArray, 0, first.DocumentByteArray.Length);
        output.Position = 0;

        using (var result = WordprocessingDocument.Open(output, true))
        {
            var main = result.MainDocumentPart
                ?? throw new InvalidDataException("The first source has no main document part.");
            var body = main.Document?.Body
                ?? throw new InvalidDataException("The first source has no document body.");

            if (!list[0].KeepSections)
                RemoveParagraphSections(body);

            for (var i = 1; i < list.Count; i++)
            {
                var bytes = list[i].WmlDocument.DocumentByteArray;
                using var sourceStream = new MemoryStream(bytes, writable: false);
                using var source = WordprocessingDocument.Open(sourceStream, false);
                var sourceMain = source.MainDocumentPart
                    ?? throw new InvalidDataException($"Source {i} has no main document part.");
                var sourceBody = sourceMain.Document?.Body
                    ?? throw new InvalidDataException($"Source {i} has no document body.");

                AppendBody(main, body, sourceMain, sourceBody, list[i].KeepSections);
                AddMissingStyles(sourceMain, main);
            }

            RenumberDrawingIds(main, body);
            main.Document.Save();
        }

        return new WmlDocument(first.FileName, output.ToArray());
    }

    private static void AppendBody(
        MainDocumentPart main, Body body, MainDocumentPart sourceMain, Body sourceBody, bool keepSections)
    {
        var content = sourceBody.ChildElements
            .Where(e => e is not SectionProperties)
            .Select(e => e.CloneNode(true))
            .ToList();
        var copied = new List<OpenXmlElement>(content);
        var finalSection = body.Elements<SectionProperties>().LastOrDefault();

        if (keepSections)
        {
            // The result's last section so far ends where the appended part begins.
            finalSection?.Remove();
            CloseSection(body, finalSection ?? new SectionProperties());

            foreach (var element in content)
                body.Append(element);

            var newFinal = sourceBody.Elements<SectionProperties>().LastOrDefault()?.CloneNode(true)
                ?? new SectionProperties();
            body.Append(newFinal);
            copied.Add(newFinal);
        }
        else
        {
            foreach (var element in content)
            {
                foreach (var sectPr in element.Descendants<SectionProperties>().ToList())
                    sectPr.Remove();
                if (finalSection is null)
                    body.Append(element);
                else
                    finalSection.InsertBeforeSelf(element);
            }
        }

        CopyReferencedParts(sourceMain, main, copied);
        CopyNumbering(sourceMain, main, copied);
    }

    /// <summary>Puts <paramref name="sectPr"/> into the pPr of the body's last paragraph, or of a
    /// new empty paragraph when the body does not end with a paragraph free of a sectPr.</summary>
    private static void CloseSection(Body body, SectionProperties sectPr)
    {
        if (body.LastChild is not Paragraph last || last.ParagraphProperties?.SectionProperties is not null)
        {
            last = new Paragraph();
            body.Append(last);
        }

        last.ParagraphProperties ??= new ParagraphProperties();
        last.ParagraphProperties.SectionProperties = sectPr;
    }

    private static void RemoveParagraphSections(Body body)
    {
        foreach (var sectPr in body.Descendants<SectionProperties>().Where(s => s.Parent is ParagraphProperties).ToList())
            sectPr.Remove();
    }

    /// <summary>Rewrites every relationship id in the copied elements: the part (or external
    /// relationship) it names in the source is copied into the result under a new id.</summary>
    private static void CopyReferencedParts(OpenXmlPart sourcePart, OpenXmlPart targetPart, IEnumerable<OpenXmlElement> roots)
    {
        var remap = new Dictionary<string, string?>(StringComparer.Ordinal);

        foreach (var root in roots)
        {
            foreach (var element in root.Descendants().Prepend(root).ToList())
            {
                foreach (var attribute in element.GetAttributes())
                {
                    var isRelationshipId = attribute.NamespaceUri == RelationshipsNs
                        || (attribute.NamespaceUri == VmlOfficeNs && attribute.LocalName == "relid");
                    if (!isRelationshipId || string.IsNullOrEmpty(attribute.Value))
                        continue;

                    var oldId = attribute.Value!;
                    if (!remap.TryGetValue(oldId, out var newId))
                    {
                        newId = CopyRelationship(sourcePart, targetPart, oldId);
                        remap[oldId] = newId;
                    }

                    if (newId is not null && newId != oldId)
                        element.SetAttribute(new OpenXmlAttribute(attribute.Prefix, attribute.LocalName, attribute.NamespaceUri, newId));
                }
            }
        }
    }

    private static string? CopyRelationship(OpenXmlPart sourcePart, OpenXmlPart targetPart, string oldId)
    {
        var partPair = sourcePart.Parts.FirstOrDefault(p => p.RelationshipId == oldId);
        if (partPair.OpenXmlPart is { } referenced)
        {
            // A part from another package is copied with the parts it references.
            var added = targetPart.AddPart(referenced);
            return targetPart.GetIdOfPart(added);
        }

        var hyperlink = sourcePart.HyperlinkRelationships.FirstOrDefault(r => r.Id == oldId);
        if (hyperlink is not null)
            return targetPart.AddHyperlinkRelationship(hyperlink.Uri, hyperlink.IsExternal).Id;

        var external = sourcePart.ExternalRelationships.FirstOrDefault(r => r.Id == oldId);
        if (external is not null)
            return targetPart.AddExternalRelationship(external.RelationshipType, external.Uri).Id;

        // Not a relationship of this part (e.g. a dangling id): left as it is.
        return null;
    }

    /// <summary>Gives every list the copied content numbers directly a new w:num (and a copy of its
    /// w:abstractNum) in the result, and points the content's w:numId at it.</summary>
    private static void CopyNumbering(MainDocumentPart sourceMain, MainDocumentPart targetMain, IEnumerable<OpenXmlElement> roots)
    {
        var sourceNumbering = sourceMain.NumberingDefinitionsPart?.Numbering;
        var references = roots.SelectMany(r => r.Descendants<NumberingId>()).ToList();
        if (sourceNumbering is null || references.Count == 0)
            return;

        var targetPart = targetMain.NumberingDefinitionsPart ?? targetMain.AddNewPart<NumberingDefinitionsPart>();
        targetPart.Numbering ??= new Numbering();
        var target = targetPart.Numbering;
        var nextAbstractId = target.Elements<AbstractNum>().Select(a => a.AbstractNumberId?.Value ?? 0).DefaultIfEmpty(-1).Max() + 1;
        var nextNumId = target.Elements<NumberingInstance>().Select(n => n.NumberID?.Value ?? 0).DefaultIfEmpty(0).Max() + 1;
        var abstractMap = new Dictionary<int, int>();
        var numMap = new Dictionary<int, int>();

        foreach (var reference in references)
        {
            // numId 0 means "no numbering".
            if (reference.Val?.Value is not int oldNumId || oldNumId == 0)
                continue;
            if (!numMap.TryGetValue(oldNumId, out var newNumId))
            {
                var instance = sourceNumbering.Elements<NumberingInstance>().FirstOrDefault(n => n.NumberID?.Value == oldNumId);
                if (instance is null)
                    continue;
                var instanceCopy = (NumberingInstance)instance.CloneNode(true);
                if (instance.AbstractNumId?.Val?.Value is int oldAbstractId)
                {
                    if (!abstractMap.TryGetValue(oldAbstractId, out var newAbstractId))
                    {
                        var abstractNum = sourceNumbering.Elements<AbstractNum>().FirstOrDefault(a => a.AbstractNumberId?.Value == oldAbstractId);
                        newAbstractId = nextAbstractId++;
                        if (abstractNum is not null)
                        {
                            var abstractCopy = (AbstractNum)abstractNum.CloneNode(true);
                            abstractCopy.AbstractNumberId = newAbstractId;
                            // The list id (nsid) would tie the copy to the base's list of the same id.
                            abstractCopy.Nsid = null;
                            // Schema order: every w:abstractNum comes before the first w:num.
                            var lastAbstract = target.Elements<AbstractNum>().LastOrDefault();
                            if (lastAbstract is not null)
                                lastAbstract.InsertAfterSelf(abstractCopy);
                            else if (target.Elements<NumberingPictureBullet>().LastOrDefault() is { } lastBullet)
                                lastBullet.InsertAfterSelf(abstractCopy);
                            else
                                target.PrependChild(abstractCopy);
                        }
                        abstractMap[oldAbstractId] = newAbstractId;
                    }
                    instanceCopy.AbstractNumId = new AbstractNumId { Val = newAbstractId };
                }

                newNumId = nextNumId++;
                instanceCopy.NumberID = newNumId;
                if (target.GetFirstChild<NumberingIdMacAtCleanup>() is { } cleanup)
                    cleanup.InsertBeforeSelf(instanceCopy);
                else
                    target.Append(instanceCopy);
                numMap[oldNumId] = newNumId;
            }

            reference.Val = newNumId;
        }

        target.Save();
    }

    private static void AddMissingStyles(MainDocumentPart sourceMain, MainDocumentPart targetMain)
    {
        var sourceStyles = sourceMain.StyleDefinitionsPart?.Styles;
        var targetStyles = targetMain.StyleDefinitionsPart?.Styles;
        if (sourceStyles is null || targetStyles is null)
            return;

        var known = targetStyles.Elements<Style>()
            .Select(s => s.StyleId?.Value)
            .Where(id => id is not null)
            .ToHashSet(StringComparer.Ordinal);
        var added = false;
        foreach (var style in sourceStyles.Elements<Style>())
        {
            var id = style.StyleId?.Value;
            if (id is null || !known.Add(id))
                continue;
            targetStyles.Append(style.CloneNode(true));
            added = true;
        }

        if (added)
            targetStyles.Save();
    }

    /// <summary>Gives every wp:docPr in the body a fresh id above those used in headers and footers.</summary>
    private static void RenumberDrawingIds(MainDocumentPart main, Body body)
    {
        var storyIds = main.HeaderParts.Select(p => p.Header as OpenXmlElement)
            .Concat(main.FooterParts.Select(p => p.Footer))
            .Where(root => root is not null)
            .SelectMany(root => root!.Descendants<DocProperties>())
            .Select(d => d.Id?.Value ?? 0u);
        var next = storyIds.DefaultIfEmpty(0u).Max() + 1;
        foreach (var docPr in body.Descendants<DocProperties>())
            docPr.Id = next++;
    }
}
