// Stand-in for Clippit's WmlToHtmlConverter, WmlToHtmlConverterSettings and ImageInfo (Clippit
// cannot be had here). What it does: renders the body of a .docx as a plain XHTML document
// (namespace http://www.w3.org/1999/xhtml): <html><head><meta/><title/><style/></head><body/></html>.
// Paragraphs become <p>, runs <span> holding their text (one span a run; runs with font size 0,
// MeldaRo's token runs, are kept), tables/rows/cells table/tr/td (gridSpan → colspan, vMerge →
// rowspan), w:br and w:cr <br/>, w:tab a tab span (an inline-block 0.5in wide holding a zero-width
// space, so MeldaRo's post-pass, which drops whitespace-only spans, keeps it), hyperlinks <a>, list
// numbers a span styled "display: inline-block; text-indent: 0; min-width: …" (simple decimal,
// letter, roman and bullet counters), images (w:drawing a:blip, v:imagedata) through
// settings.ImageHandler with the image part loaded by SixLabors.ImageSharp. Formatting comes from
// docDefaults, the style chain and direct properties: bold, italic, underline, strike, colour, size,
// highlight, vertical alignment, font family, hidden; alignment, indents and spacing of paragraphs.
// With FabricateCssClasses the CSS goes into the <style> as rules "element.class { prop: value; }",
// every class name starting with CssClassPrefix; without it, into style attributes.
// What it does not do: headers, footers, footnotes, comments, text boxes, fields' dynamic values
// (the stored field result is shown), borders and shading beyond a plain cell border, exact list
// indents, tab stops, themes, languages (RestrictToSupportedLanguages and
// RestrictToSupportedNumberingFormats are accepted and not enforced). Images ImageSharp cannot
// read (EMF/WMF, say) are left out. Only the members MeldaRo calls.
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SixLabors.ImageSharp;
using Drawing = DocumentFormat.OpenXml.Drawing;
using Image = SixLabors.ImageSharp.Image;
using Wp = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace Clippit.Word;

/// <summary>
/// Turns the bytes of a .docx into an XHTML tree: ConvertToHtml opens the package from the
/// document's bytes, builds one Renderer over the main part and walks the body, then builds the
/// head last, so its style block receives every CSS rule that rendering the body produced. The
/// Renderer indexes the styles by id once. It then styles each paragraph and run by layering
/// property elements from docDefaults, the basedOn chain of the named style (outermost first) and
/// the direct properties, with a later source overriding an earlier one. Every computed CSS string
/// passes through Style, which either writes it as a style attribute or reuses or creates one
/// prefixed class for each distinct element-and-CSS pair, so runs with identical formatting share a
/// class. List counters live on the Renderer and advance in document order, so numbers are right
/// only when each paragraph is rendered once and in sequence.
/// </summary>
public class WmlToHtmlConverterSettings
{
    public string PageTitle = string.Empty;
    public bool FabricateCssClasses = true;
    public string CssClassPrefix = "pt-";
    public bool RestrictToSupportedLanguages;
    public bool RestrictToSupportedNumberingFormats;
    public Func<ImageInfo, XElement>? ImageHandler;
}

/// <summary>An image handed to <see cref="WmlToHtmlConverterSettings.ImageHandler"/>; the image is
/// disposed once the handler returns.</summary>
public class ImageInfo
{
    public Image Image = null!;
    public string AltText = string.Empty;
    public XAttribute? ImgStyleAttribute;
}

public static class WmlToHtmlConverter
{
    private const string WNs = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace X = Clippit.Xhtml.xhtml;

    public static XElement ConvertToHtml(WmlDocument doc, WmlToHtmlConverterSettings settings)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(settings);

        using var stream = new MemoryStream(doc.DocumentByteArray, writable: false);
        // The package is opened read-only and rendered as it stands, unlike Clippit, whose
        // converter first accepts tracked revisions and simplifies the markup on a writable copy;
        // here deleted runs are skipped and inserted runs are rendered inline instead.
        using var package = WordprocessingDocument.Open(stream, false);
        var main = package.MainDocumentPart
            ?? throw new InvalidDataException("The document has no main document part.");

        var renderer = new Renderer(main, settings);
        var body = new XElement(X + "body");
        if (main.Document?.Body is { } wordBody)
            renderer.RenderBlocks(wordBody.ChildElements, body);

        return new XElement(X + "html",
            new XElement(X + "head",
                new XElement(X + "meta", new XAttribute("charset", "UTF-8")),
                new XElement(X + "title", settings.PageTitle ?? string.Empty),
                new XElement(X + "style", renderer.Css())),
            body);
    }

    private sealed class Renderer
    {
        private readonly MainDocumentPart _main;
        private readonly WmlToHtmlConverterSettings _settings;
        private readonly string _prefix;
        private readonly Dictionary<string, Style> _styles = new(StringComparer.Ordinal);
        private readonly string? _defaultParagraphStyle;
        private readonly OpenXmlElement? _docDefaultRunProps;
        private readonly OpenXmlElement? _docDefaultParaProps;
        private readonly Dictionary<(string Element, string Css), string> _classes = new();
        private readonly List<string> _rules = [];
        private readonly Dictionary<(int NumId, int Level), int> _counters = new();

        public Renderer(MainDocumentPart main, WmlToHtmlConverterSettings settings)
        {
            _main = main;
            _settings = settings;
            _prefix = settings.CssClassPrefix ?? string.Empty;
            var styles = main.StyleDefinitionsPart?.Styles;
            if (styles is not null)
            {
                foreach (var style in styles.Elements<Style>())
                    if (style.StyleId?.Value is { } id)
                        _styles.TryAdd(id, style);
                _defaultParagraphStyle = styles.Elements<Style>()
                    .FirstOrDefault(s => s.Type?.Value == StyleValues.Paragraph && s.Default?.Value == true)?.StyleId?.Value;
                var defaults = styles.GetFirstChild<DocDefaults>();
                _docDefaultRunProps = defaults?.RunPropertiesDefault?.RunPropertiesBaseStyle;
                _docDefaultParaProps = defaults?.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle;
            }
        }

        public string Css()
        {
            var sb = new StringBuilder();
            sb.Append("span { white-space: pre-wrap; }\n");
            sb.Append("table { border-collapse: collapse; }\n");
            foreach (var rule in _rules)
                sb.Append(rule).Append('\n');
            return sb.ToString();
        }

        // ---- blocks ---------------------------------------------------------------------------

        public void RenderBlocks(IEnumerable<OpenXmlElement> elements, XElement target)
        {
            foreach (var element in elements)
            {
                switch (element)
                {
                    case Paragraph p:
                        target.Add(RenderParagraph(p));
                        break;
                    case Table t:
                        target.Add(RenderTable(t));
                        break;
                    case SdtBlock sdt:
                        RenderBlocks(sdt.SdtContentBlock?.ChildElements ?? Enumerable.Empty<OpenXmlElement>(), target);
                        break;
                    case CustomXmlBlock custom:
                        RenderBlocks(custom.ChildElements, target);
                        break;
                }
            }
        }

        private XElement RenderParagraph(Paragraph paragraph)
        {
            var pPr = paragraph.ParagraphProperties;
            var styleId = pPr?.ParagraphStyleId?.Val?.Value ?? _defaultParagraphStyle;
            var paragraphChain = StyleChain(styleId, p => p.StyleParagraphProperties);
            var runChainOfParagraph = StyleChain(styleId, s => s.StyleRunProperties);

            var p = new XElement(X + "p");
            Style(p, "p", ParagraphCss(paragraphChain, pPr));

            var visible = false;
            if (ListNumber(paragraphChain, pPr) is { } number)
            {
                var span = new XElement(X + "span", number + "\u00A0");
                Style(span, "span", RunCss(runChainOfParagraph, null, null) + "display: inline-block; text-indent: 0; min-width: 0.25in; ");
                p.Add(span);
                visible = true;
            }

            visible |= RenderInline(paragraph.ChildElements, p, runChainOfParagraph);

            // An empty paragraph keeps its line height.
            if (!visible)
                p.Add("\u00A0");
            return p;
        }

        /// <summary>Renders inline content; true when something visible was added.</summary>
        private bool RenderInline(IEnumerable<OpenXmlElement> elements, XElement target, List<OpenXmlElement> paragraphRunChain)
        {
            var visible = false;
            foreach (var element in elements)
            {
                switch (element)
                {
                    case Run run:
                        visible |= RenderRun(run, target, paragraphRunChain);
                        break;
                    case Hyperlink link:
                    {
                        var a = new XElement(X + "a");
                        var href = link.Id?.Value is { } id
                            ? _main.HyperlinkRelationships.FirstOrDefault(r => r.Id == id)?.Uri.OriginalString
                            : null;
                        if (link.Anchor?.Value is { } anchor)
                            href = (href ?? string.Empty) + "#" + anchor;
                        if (href is not null)
                            a.SetAttributeValue("href", href);
                        visible |= RenderInline(link.ChildElements, a, paragraphRunChain);
                        target.Add(a);
                        break;
                    }
                    case DeletedRun:
                    case ParagraphProperties:
                        break;
                    case SimpleField or InsertedRun or SdtRun or CustomXmlRun or MoveToRun:
                        visible |= RenderInline(element.ChildElements, target, paragraphRunChain);
                        break;
                    case SdtContentRun content:
                        visible |= RenderInline(content.ChildElements, target, paragraphRunChain);
                        break;
                }
            }

            return visible;
        }

        private bool RenderRun(Run run, XElement target, List<OpenXmlElement> paragraphRunChain)
        {
            var runStyleChain = StyleChain(run.RunProperties?.RunStyle?.Val?.Value, s => s.StyleRunProperties);
            var css = RunCss(paragraphRunChain, runStyleChain, run.RunProperties);
            // Zero-size runs (the caller's token runs) are rendered but do not count as visible.
            var zeroSize = css.Contains("font-size: 0pt;", StringComparison.Ordinal);
            var visible = false;
            var text = new StringBuilder();

            void FlushText()
            {
                if (text.Length == 0)
                    return;
                var span = new XElement(X + "span", text.ToString());
                Style(span, "span", css);
                target.Add(span);
                visible |= !zeroSize;
                text.Clear();
            }

            foreach (var child in run.ChildElements)
            {
                switch (child)
                {
                    case Text t:
                        text.Append(t.Text);
                        break;
                    case NoBreakHyphen:
                        text.Append('\u2011');
                        break;
                    case SoftHyphen:
                        text.Append('\u00AD');
                        break;
                    case SymbolChar sym when sym.Char?.Value is { } hex
                        && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code):
                        // Symbol fonts map to the private use area (F000+); the low byte is the best guess.
                        text.Append((char)(code >= 0xF000 ? code - 0xF000 : code));
                        break;
                    case TabChar:
                        FlushText();
                        // A zero-width space, not whitespace: MeldaRo's post-pass deletes spans that
                        // hold only whitespace, and the tab's width comes from the CSS.
                        var tab = new XElement(X + "span", "\u200B");
                        Style(tab, "span", "display: inline-block; min-width: 0.5in; ");
                        target.Add(tab);
                        visible = true;
                        break;
                    case Break or CarriageReturn:
                        FlushText();
                        target.Add(new XElement(X + "br"));
                        visible = true;
                        break;
                    case DocumentFormat.OpenXml.Wordprocessing.Drawing drawing:
                        FlushText();
                        visible |= RenderDrawing(drawing, target);
                        break;
                    case Picture or EmbeddedObject:
                        FlushText();
                        visible |= RenderVml(child, target);
                        break;
                    case AlternateContent alternate:
                        // Prefer the fallback's VML picture only when the choice holds no drawing.
                        FlushText();
                        if (alternate.Descendants<DocumentFormat.OpenXml.Wordprocessing.Drawing>().FirstOrDefault() is { } d)
                            visible |= RenderDrawing(d, target);
                        else
                            visible |= RenderVml(alternate, target);
                        break;
                }
            }

            FlushText();
            return visible;
        }

        // ---- images ---------------------------------------------------------------------------

        private bool RenderDrawing(DocumentFormat.OpenXml.Wordprocessing.Drawing drawing, XElement target)
        {
            var blip = drawing.Descendants<Drawing.Blip>().FirstOrDefault();
            if (blip?.Embed?.Value is not { } rid)
                return false;

            var docPr = drawing.Descendants<Wp.DocProperties>().FirstOrDefault();
            var alt = docPr?.Description?.Value ?? docPr?.Title?.Value ?? docPr?.Name?.Value ?? string.Empty;
            var extent = drawing.Descendants<Wp.Extent>().FirstOrDefault();
            string? style = null;
            if (extent?.Cx?.Value is { } cx && extent.Cy?.Value is { } cy)
                style = $"width: {Num(cx / 914400.0)}in; height: {Num(cy / 914400.0)}in";
            return EmitImage(rid, alt, style, target);
        }

        private bool RenderVml(OpenXmlElement container, XElement target)
        {
            var added = false;
            foreach (var imageData in container.Descendants<DocumentFormat.OpenXml.Vml.ImageData>())
            {
                if (imageData.RelationshipId?.Value is not { } rid)
                    continue;
                var shape = imageData.Parent;
                var alt = imageData.Title?.Value
                    ?? shape?.GetAttributes().FirstOrDefault(a => a.LocalName == "alt").Value
                    ?? string.Empty;
                var style = shape?.GetAttributes().FirstOrDefault(a => a.LocalName == "style").Value;
                added |= EmitImage(rid, alt, style, target);
            }

            return added;
        }

        private bool EmitImage(string relationshipId, string alt, string? style, XElement target)
        {
            if (_settings.ImageHandler is null)
                return false;
            if (!_main.TryGetPartById(relationshipId, out var part) || part is not ImagePart imagePart)
                return false;

            Image image;
            try
            {
                using var buffer = new MemoryStream();
                using (var imageStream = imagePart.GetStream(FileMode.Open, FileAccess.Read))
                    imageStream.CopyTo(buffer);
                buffer.Position = 0;
                image = Image.Load(buffer);
            }
            catch (Exception ex) when (ex is ImageFormatException or NotSupportedException)
            {
                return false;
            }

            using (image)
            {
                var element = _settings.ImageHandler(new ImageInfo
                {
                    Image = image,
                    AltText = alt,
                    ImgStyleAttribute = style is null ? null : new XAttribute("style", style),
                });
                if (element is null)
                    return false;
                target.Add(element);
                return true;
            }
        }

        // ---- tables ---------------------------------------------------------------------------

        private XElement RenderTable(Table table)
        {
            var html = new XElement(X + "table");
            var tableStyleChain = StyleChain(table.GetFirstChild<TableProperties>()?.TableStyle?.Val?.Value, s => s.StyleTableProperties);
            var hasBorders = HasBorders(table.GetFirstChild<TableProperties>()?.TableBorders)
                || tableStyleChain.Any(p => HasBorders(p.GetFirstChild<TableBorders>()));
            Style(html, "table", "border-collapse: collapse; ");
            var cellCss = "vertical-align: top; padding: 0 5.4pt; " + (hasBorders ? "border: 0.5pt solid #000000; " : string.Empty);

            var rows = table.Elements<TableRow>().ToList();
            for (var r = 0; r < rows.Count; r++)
            {
                var tr = new XElement(X + "tr");
                var column = 0;
                foreach (var cell in rows[r].Elements<TableCell>())
                {
                    var tcPr = cell.TableCellProperties;
                    var span = tcPr?.GridSpan?.Val?.Value ?? 1;
                    var merge = tcPr?.VerticalMerge;
                    var startColumn = column;
                    column += span;
                    // A continued vertical merge is covered by the rowspan of the cell above.
                    if (merge is not null && merge.Val?.Value != MergedCellValues.Restart)
                        continue;

                    var td = new XElement(X + "td");
                    Style(td, "td", cellCss);
                    if (span > 1)
                        td.SetAttributeValue("colspan", span);
                    if (merge is not null)
                    {
                        var rowSpan = 1 + CountContinuedCells(rows, r + 1, startColumn);
                        if (rowSpan > 1)
                            td.SetAttributeValue("rowspan", rowSpan);
                    }

                    RenderBlocks(cell.ChildElements, td);
                    tr.Add(td);
                }

                html.Add(tr);
            }

            return html;
        }

        private static int CountContinuedCells(List<TableRow> rows, int fromRow, int gridColumn)
        {
            var count = 0;
            for (var r = fromRow; r < rows.Count; r++)
            {
                var column = 0;
                TableCell? atColumn = null;
                foreach (var cell in rows[r].Elements<TableCell>())
                {
                    if (column == gridColumn)
                    {
                        atColumn = cell;
                        break;
                    }
                    column += cell.TableCellProperties?.GridSpan?.Val?.Value ?? 1;
                }

                var merge = atColumn?.TableCellProperties?.VerticalMerge;
                if (merge is null || merge.Val?.Value == MergedCellValues.Restart)
                    break;
                count++;
            }

            return count;
        }

        private static bool HasBorders(OpenXmlElement? borders) =>
            borders?.ChildElements.Any(b => Attr(b, "val") is { } v && v != "none" && v != "nil") == true;

        // ---- numbering ------------------------------------------------------------------------

        private string? ListNumber(List<OpenXmlElement> paragraphChain, ParagraphProperties? pPr)
        {
            var numPr = pPr?.NumberingProperties as OpenXmlElement
                ?? paragraphChain.Select(p => p.GetFirstChild<NumberingProperties>()).LastOrDefault(n => n is not null);
            var numIdText = numPr?.ChildElements.FirstOrDefault(c => c.LocalName == "numId") is { } n ? Attr(n, "val") : null;
            var levelText = numPr?.ChildElements.FirstOrDefault(c => c.LocalName == "ilvl") is { } l ? Attr(l, "val") : null;
            if (!int.TryParse(numIdText, out var numId) || numId == 0)
                return null;
            var level = int.TryParse(levelText, out var lv) ? lv : 0;

            var numbering = _main.NumberingDefinitionsPart?.Numbering;
            var instance = numbering?.Elements<NumberingInstance>().FirstOrDefault(i => i.NumberID?.Value == numId);
            var abstractId = instance?.AbstractNumId?.Val?.Value;
            var abstractNum = numbering?.Elements<AbstractNum>().FirstOrDefault(a => a.AbstractNumberId?.Value == abstractId);
            var levelDef = instance?.Elements<LevelOverride>().FirstOrDefault(o => o.LevelIndex?.Value == level)?.Level
                ?? abstractNum?.Elements<Level>().FirstOrDefault(x => x.LevelIndex?.Value == level);
            if (levelDef is null)
                return null;

            var key = (numId, level);
            var start = levelDef.StartNumberingValue?.Val?.Value ?? 1;
            _counters[key] = _counters.TryGetValue(key, out var current) ? current + 1 : start;
            // Deeper levels restart after this one.
            foreach (var deeper in _counters.Keys.Where(k => k.NumId == numId && k.Level > level).ToList())
                _counters.Remove(deeper);

            var format = Attr(levelDef.NumberingFormat, "val") ?? "decimal";
            if (format == "bullet")
                return "\u2022";
            if (format == "none")
                return null;

            var pattern = levelDef.LevelText?.Val?.Value ?? $"%{level + 1}.";
            var result = new StringBuilder();
            for (var i = 0; i < pattern.Length; i++)
            {
                if (pattern[i] == '%' && i + 1 < pattern.Length && pattern[i + 1] is >= '1' and <= '9')
                {
                    var lvl = pattern[i + 1] - '1';
                    var value = _counters.TryGetValue((numId, lvl), out var c) ? c : 1;
                    var levelFormat = lvl == level
                        ? format
                        : Attr(abstractNum?.Elements<Level>().FirstOrDefault(x => x.LevelIndex?.Value == lvl)?.NumberingFormat, "val") ?? "decimal";
                    result.Append(FormatNumber(value, levelFormat));
                    i++;
                }
                else
                {
                    result.Append(pattern[i]);
                }
            }

            return result.ToString();
        }

        private static string FormatNumber(int value, string format) => format switch
        {
            "lowerLetter" => Letters(value).ToLowerInvariant(),
            "upperLetter" => Letters(value),
            "lowerRoman" => Roman(value).ToLowerInvariant(),
            "upperRoman" => Roman(value),
            _ => value.ToString(CultureInfo.InvariantCulture),
        };

        private static string Letters(int value)
        {
            if (value < 1) return value.ToString(CultureInfo.InvariantCulture);
            // Word repeats the letter: a..z, aa..zz, …
            return new string((char)('A' + (value - 1) % 26), (value - 1) / 26 + 1);
        }

        private static string Roman(int value)
        {
            if (value is < 1 or > 3999) return value.ToString(CultureInfo.InvariantCulture);
            var sb = new StringBuilder();
            foreach (var (n, s) in new[] { (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"),
                         (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I") })
            {
                while (value >= n) { sb.Append(s); value -= n; }
            }
            return sb.ToString();
        }

        // ---- formatting -----------------------------------------------------------------------

        /// <summary>The property elements of a style and the styles it is based on, outermost first.</summary>
        private List<OpenXmlElement> StyleChain(string? styleId, Func<Style, OpenXmlElement?> select)
        {
            var chain = new List<OpenXmlElement>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            while (styleId is not null && seen.Add(styleId) && _styles.TryGetValue(styleId, out var style))
            {
                if (select(style) is { } props)
                    chain.Insert(0, props);
                styleId = style.BasedOn?.Val?.Value;
            }

            return chain;
        }

        private string ParagraphCss(List<OpenXmlElement> styleChain, ParagraphProperties? direct)
        {
            var sources = new List<OpenXmlElement?> { _docDefaultParaProps };
            sources.AddRange(styleChain);
            sources.Add(direct);

            string? align = null, left = null, right = null, firstLine = null, hanging = null, before = null, after = null;
            foreach (var props in sources)
            {
                if (props is null) continue;
                foreach (var child in props.ChildElements)
                {
                    switch (child.LocalName)
                    {
                        case "jc":
                            align = Attr(child, "val") switch
                            {
                                "center" => "center",
                                "right" or "end" => "right",
                                "both" or "distribute" => "justify",
                                _ => "left",
                            };
                            break;
                        case "ind":
                            left = Attr(child, "left") ?? Attr(child, "start") ?? left;
                            right = Attr(child, "right") ?? Attr(child, "end") ?? right;
                            if (Attr(child, "firstLine") is { } fl) { firstLine = fl; hanging = null; }
                            if (Attr(child, "hanging") is { } h) { hanging = h; firstLine = null; }
                            break;
                        case "spacing":
                            before = Attr(child, "before") ?? before;
                            after = Attr(child, "after") ?? after;
                            break;
                    }
                }
            }

            var css = new StringBuilder();
            css.Append("margin-top: ").Append(Twips(before) ?? "0").Append("pt; ");
            css.Append("margin-bottom: ").Append(Twips(after) ?? "0").Append("pt; ");
            if (Twips(left) is { } l) css.Append("margin-left: ").Append(l).Append("pt; ");
            if (Twips(right) is { } r) css.Append("margin-right: ").Append(r).Append("pt; ");
            if (Twips(firstLine) is { } f) css.Append("text-indent: ").Append(f).Append("pt; ");
            else if (Twips(hanging) is { } hg) css.Append("text-indent: -").Append(hg).Append("pt; ");
            if (align is not null) css.Append("text-align: ").Append(align).Append("; ");
            return css.ToString();
        }

        private string RunCss(List<OpenXmlElement> paragraphRunChain, List<OpenXmlElement>? runStyleChain, RunProperties? direct)
        {
            var sources = new List<OpenXmlElement?> { _docDefaultRunProps };
            sources.AddRange(paragraphRunChain);
            if (runStyleChain is not null) sources.AddRange(runStyleChain);
            sources.Add(direct);

            bool bold = false, italic = false, underline = false, strike = false, hidden = false;
            string? color = null, size = null, highlight = null, vertAlign = null, font = null;
            foreach (var props in sources)
            {
                if (props is null) continue;
                foreach (var child in props.ChildElements)
                {
                    switch (child.LocalName)
                    {
                        case "b": bold = OnOff(child); break;
                        case "i": italic = OnOff(child); break;
                        case "strike": strike = OnOff(child); break;
                        case "vanish": hidden = OnOff(child); break;
                        case "u": underline = Attr(child, "val") is not "none"; break;
                        case "color": color = Attr(child, "val"); break;
                        case "sz": size = Attr(child, "val"); break;
                        case "highlight": highlight = Attr(child, "val"); break;
                        case "vertAlign": vertAlign = Attr(child, "val"); break;
                        case "rFonts": font = Attr(child, "ascii") ?? Attr(child, "hAnsi") ?? font; break;
                    }
                }
            }

            var css = new StringBuilder();
            if (font is not null) css.Append("font-family: '").Append(font.Replace("'", string.Empty)).Append("'; ");
            // w:sz is in half-points; a size of 0 (token runs) is written as font-size: 0pt.
            if (size is not null && int.TryParse(size, NumberStyles.Integer, CultureInfo.InvariantCulture, out var halfPoints))
                css.Append("font-size: ").Append(Num(halfPoints / 2.0)).Append("pt; ");
            if (bold) css.Append("font-weight: bold; ");
            if (italic) css.Append("font-style: italic; ");
            if (underline || strike)
                css.Append("text-decoration: ").Append(underline && strike ? "underline line-through" : underline ? "underline" : "line-through").Append("; ");
            if (color is not null && color != "auto" && color.Length == 6) css.Append("color: #").Append(color).Append("; ");
            if (highlight is not null && highlight != "none") css.Append("background-color: ").Append(HighlightColor(highlight)).Append("; ");
            if (vertAlign is "superscript") css.Append("vertical-align: super; ");
            if (vertAlign is "subscript") css.Append("vertical-align: sub; ");
            if (hidden) css.Append("display: none; ");
            return css.ToString();
        }

        private static string HighlightColor(string name) => name switch
        {
            "darkBlue" => "#000080", "darkCyan" => "#008080", "darkGreen" => "#008000", "darkMagenta" => "#800080",
            "darkRed" => "#800000", "darkYellow" => "#808000", "darkGray" => "#808080", "lightGray" => "#C0C0C0",
            "black" => "#000000", "blue" => "#0000FF", "cyan" => "#00FFFF", "green" => "#00FF00",
            "magenta" => "#FF00FF", "red" => "#FF0000", "white" => "#FFFFFF", _ => "#FFFF00",
        };

        /// <summary>Puts <paramref name="css"/> on the element: as a fabricated class whose rule goes
        /// into the style block, or as a style attribute.</summary>
        private void Style(XElement element, string elementName, string css)
        {
            css = css.Trim();
            if (css.Length == 0)
                return;
            if (!_settings.FabricateCssClasses)
            {
                element.SetAttributeValue("style", css);
                return;
            }

            if (!_classes.TryGetValue((elementName, css), out var className))
            {
                className = _prefix + (_classes.Count + 1).ToString("D6", CultureInfo.InvariantCulture);
                _classes[(elementName, css)] = className;
                _rules.Add($"{elementName}.{className} {{ {css} }}");
            }

            element.SetAttributeValue("class", className);
        }

        private static bool OnOff(OpenXmlElement element) =>
            Attr(element, "val") is not ("0" or "false" or "off");

        private static string? Attr(OpenXmlElement? element, string localName)
        {
            if (element is null) return null;
            foreach (var attribute in element.GetAttributes())
                if (attribute.LocalName == localName && (attribute.NamespaceUri == WNs || string.IsNullOrEmpty(attribute.NamespaceUri)))
                    return attribute.Value;
            return null;
        }

        private static string? Twips(string? value) =>
            value is not null && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var twips)
                ? Num(twips / 20.0)
                : null;

        private static string Num(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
