using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Clippit.Word;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MeldaRo.Application.Templates;
using Blip = DocumentFormat.OpenXml.Drawing.Blip;
using ImageData = DocumentFormat.OpenXml.Vml.ImageData;
using Theme = DocumentFormat.OpenXml.Drawing.Theme;
using Xhtml = Clippit.Xhtml;

namespace MeldaRo.Infrastructure.Templates;

/// <summary>
/// Renders a DOCX template to an HTML preview through Clippit. Before conversion the
/// document is tokenized: paragraph, table-cell, table, field-marker and highlight
/// positions are marked with __SF…__ token runs. Header and footer stories are
/// converted separately with disjoint CSS class prefixes (sfh{n}-/sff{n}-, body sfb-),
/// stitched around the body, wrapped in a page container and post-processed.
/// </summary>
public sealed class ClippitTemplatePreviewRenderer : ITemplatePreviewRenderer
{
    /// <summary>CSS class prefix for body-story typographic rules; header/footer
    /// stories each get their own disjoint prefix so their rules never collide
    /// with the body's.</summary>
    private const string BodyCssPrefix = "sfb-";

    /// <summary>
    /// Group 1 is an optional element name plus one class selector; group 2 is the rule body up to
    /// the first closing brace.
    /// </summary>
    private static readonly Regex CssRulePattern = new(
        @"([a-zA-Z]*\.[A-Za-z0-9_-]+)\s*\{([^}]*)\}",
        RegexOptions.Compiled);

    /// <summary>
    /// These must match the token formats produced below; a token format not listed here stays
    /// wrapped in its span.
    /// </summary>
    private static readonly string KnownTokenPattern = string.Join("|", new[]
    {
        Regex.Escape("__SFP_") + @"\d+" + Regex.Escape("__"),
        Regex.Escape("__SFT_") + @"\d+_\d+_\d+_[EMU]" + Regex.Escape("__"),
        Regex.Escape("__SFTBL_") + @"\d+_[EMU]" + Regex.Escape("__"),
        Regex.Escape("__SFHLS_") + @"\d+_\d+_\d+" + Regex.Escape("_MID_"),
        Regex.Escape("__SFHLE__"),
        Regex.Escape("__SFMS_") + @"\d+_\d+_[A-Za-z_][A-Za-z0-9_]*(?:"
            + Regex.Escape("__DOT__") + @"[A-Za-z_][A-Za-z0-9_]*)?" + Regex.Escape("_MID_"),
        Regex.Escape("__SFME__"),
    });

    // Clippit wraps token runs in styled spans. Any span whose entire inner text
    // is one or more known tokens is replaced by just those tokens, so the
    // post-pass finds them as bare text.
    private static readonly Regex UnwrapAllTokenSpan = new(
        "<span[^>]*>((?:" + KnownTokenPattern + @")+)</span>",
        RegexOptions.Compiled);

    public string RenderHtml(Stream docxStream)
    {
        // The stream is read to the end once, and the byte copy is used from then on.
        ArgumentNullException.ThrowIfNull(docxStream);
        var originalBytes = ReadAllBytes(docxStream);

        var tokenizedBytes = TokenizeDocx(originalBytes, out var evenAndOddHeaders);
        return RenderTokenizedDocx(tokenizedBytes, evenAndOddHeaders);
    }

    /// <summary>Composes the HTML of an already tokenized document, unwraps token-only
    /// spans, applies the token post-pass and marks list-number spans.</summary>
    private static string RenderTokenizedDocx(byte[] tokenizedBytes, bool evenAndOddHeaders)
    {
        // Token-only spans are unwrapped before the post-pass so it sees tokens as bare text.
        // List-number marking runs last, on the final HTML.
        return ApplyListNumberMarkerClass(RendererTokens.ApplyPostPass(
            UnwrapTokenSpans(ComposeRawHtml(tokenizedBytes, evenAndOddHeaders))));
    }

    /// <summary>Injects token runs into a copy of <paramref name="originalBytes"/> and
    /// reports whether the document uses separate even/odd headers.</summary>
    internal static byte[] TokenizeDocx(byte[] originalBytes, out bool evenAndOddHeaders)
    {
        // The package is opened for editing, so it needs a growable MemoryStream; a stream built
        // directly over the byte array has a fixed size and can't take the added token runs and
        // parts.
        using var stream = new MemoryStream();
        stream.Write(originalBytes, 0, originalBytes.Length);
        stream.Position = 0;

        bool hasEvenAndOddHeaders;
        using (var doc = WordprocessingDocument.Open(stream, true))
        {
            EnsureRequiredParts(doc.MainDocumentPart!);

            // Resolve fonts for the whole document before any token runs are added.
            ClippitFontResolver.ResolveAndStampFonts(doc);

            var allStories = OpenXmlDocxEnumerator.Stories(doc).ToList();

            // Table and cell anchors go in before the per-paragraph passes.
            InsertTableCellAnchorTokens(allStories);

            var paragraphs = allStories.SelectMany(s => s.Paragraphs).ToList();

            // __SFP_{N}__ anchor goes in last, before all existing runs.
            for (var pIdx = 0; pIdx < paragraphs.Count; pIdx++)
            {
                // Order matters: markers are wrapped first, and the highlight pass then skips
                // their marker-like runs, so field tokens never split or join a highlight range.
                // The paragraph anchor comes last so it ends up before every run, including the
                // table-cell anchors inserted earlier.
                WrapMarkersInParagraph(paragraphs[pIdx], pIdx);
                WrapHighlightsInParagraph(paragraphs[pIdx], pIdx);
                PrependParagraphAnchor(paragraphs[pIdx], pIdx);
            }

            // Persist every story part so the tokenized package holds the changes.
            doc.MainDocumentPart.Document.Save();
            foreach (var headerPart in doc.MainDocumentPart!.HeaderParts)
                headerPart.Header.Save();
            foreach (var footerPart in doc.MainDocumentPart!.FooterParts)
                footerPart.Footer.Save();

            // Read while the package is still open; the value reaches the caller through the out
            // parameter once the using block ends.
            hasEvenAndOddHeaders =
                doc.MainDocumentPart!.DocumentSettingsPart?.Settings
                    ?.Elements<EvenAndOddHeaders>().Any() == true;
        }

        evenAndOddHeaders = hasEvenAndOddHeaders;
        // ToArray runs after the document is disposed, so the saved package has been written to
        // the stream.
        return stream.ToArray();
    }

    internal static string ComposeRawHtmlForDebug(byte[] tokenizedBytes, bool evenAndOddHeaders) =>
        ComposeRawHtml(tokenizedBytes, evenAndOddHeaders);

    private static string ComposeRawHtml(byte[] tokenizedBytes, bool evenAndOddHeaders)
    {
        using var stream = new MemoryStream(tokenizedBytes);
        using var doc = WordprocessingDocument.Open(stream, false);

        var allStories = OpenXmlDocxEnumerator.Stories(doc).ToList();

        var leadingHtml = new StringBuilder();
        var trailingHtml = new StringBuilder();
        var stitchedCss = new StringBuilder();

        // Each active header/footer story is converted as its own synthetic document
        // with a disjoint CSS class prefix, so shared default classes (e.g. .Normal)
        // don't collide when the CSS blocks are stitched together.
        var storyNumber = 0;
        foreach (var story in allStories)
        {
            // The body is skipped here and converted afterwards from the full tokenized package.
            if (story.Kind == DocxStoryKind.Body)
                continue;
            if (!IsStoryActive(story, evenAndOddHeaders))
                continue;

            // The counter increases only for active stories and is shared by headers and footers.
            // The first active header and then footer get sfh1- and sff2-, so no two stories ever
            // share a prefix.
            storyNumber++;
            var storyPrefix = (story.Kind is DocxStoryKind.HeaderPrimary or DocxStoryKind.HeaderFirst or DocxStoryKind.HeaderEven)
                ? $"sfh{storyNumber}-"
                : $"sff{storyNumber}-";

            var synthetic = BuildSyntheticStoryDocx(doc, story);
            var (storyCss, storyBody) = ConvertStoryToHtml(synthetic, storyPrefix);

            stitchedCss.Append(storyCss);

            if (story.Kind is DocxStoryKind.HeaderPrimary or DocxStoryKind.HeaderFirst or DocxStoryKind.HeaderEven)
                leadingHtml.Append(storyBody);
            else
                trailingHtml.Append(storyBody);
        }

        // The whole tokenized package is converted, and only its body story is rendered. Header
        // and footer HTML comes from the synthetic documents built above.
        var (bodyCss, body) = ConvertStoryToHtml(tokenizedBytes, BodyCssPrefix);
        stitchedCss.Append(bodyCss);

        // Headers before the body, footers after it.
        var injected = WrapInPageContainer(
            leadingHtml + body + trailingHtml, doc);
        // The stitched CSS covers all stories; their disjoint prefixes keep the rules apart.
        return "<html><head><meta charset=\"UTF-8\" /><style>" + stitchedCss + "</style></head><body>" +
               injected +
               "</body></html>";
    }

    /// <summary>Wraps the composed story HTML in a .sf-page div sized from the body's
    /// last sectPr (page width and the four margins). The body's geometry is used for
    /// the whole preview. Returns the input unchanged when no page width is found.</summary>
    private static string WrapInPageContainer(string innerHtml, WordprocessingDocument tokenizedDoc)
    {
        var geometry = ExtractPageGeometry(tokenizedDoc);
        if (geometry is not { } pageGeometry)
            return innerHtml;

        var (pageW, topM, rightM, bottomM, leftM) = pageGeometry;
        var style = $"width:{Pt(pageW)}pt; box-sizing:border-box; padding:{Pt(topM)}pt {Pt(rightM)}pt {Pt(bottomM)}pt {Pt(leftM)}pt; margin:0 auto; background:#fff;";
        return $"<div class=\"sf-page\" style=\"{style}\">{innerHtml}</div>";
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot in CSS whatever the server locale. "0.##"
    /// gives, for example, 70.85 or 72.
    /// </summary>
    private static string Pt(double value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Reads the body's last sectPr and returns page width and the four
    /// margins converted from twips (1/20 pt) to pt, or null when there is no main
    /// part, body, sectPr, PageSize or page width. Missing margins default to 0.</summary>
    private static (double Width, double Top, double Right, double Bottom, double Left)? ExtractPageGeometry(
        WordprocessingDocument doc)
    {
        // The last sectPr in the body wins.
        var lastSectPr = doc.MainDocumentPart?.Document.Body?.Elements<SectionProperties>().LastOrDefault();
        var pageSize = lastSectPr?.GetFirstChild<PageSize>();
        // Without a page width there is no geometry, and the caller renders with no page
        // container.
        if (pageSize?.Width?.Value is not { } widthTwips)
            return null;

        var margin = lastSectPr!.GetFirstChild<PageMargin>();
        // Twips are divided by 20 to get points; for example, a width of 12240 twips gives 612 pt.
        var pageW = widthTwips / 20.0;
        // A missing margin counts as 0 pt.
        var topM = (margin?.Top?.Value ?? 0) / 20.0;
        var rightM = (margin?.Right?.Value ?? 0) / 20.0;
        var bottomM = (margin?.Bottom?.Value ?? 0) / 20.0;
        var leftM = (margin?.Left?.Value ?? 0) / 20.0;

        return (pageW, topM, rightM, bottomM, leftM);
    }

    /// <summary>Counts top-level body tables (not nested in another table) whose
    /// eligibility flag is 'E'.</summary>
    public int CountRepeatableTableCandidates(Stream docxStream)
    {
        ArgumentNullException.ThrowIfNull(docxStream);

        var originalBytes = ReadAllBytes(docxStream);

        using var stream = new MemoryStream(originalBytes);
        using var doc = WordprocessingDocument.Open(stream, false);

        var count = 0;
        foreach (var table in OpenXmlDocxEnumerator.Tables(doc))
        {
            if (!OpenXmlTableEligibilityHelper.IsBodyTable(table))
                continue;
            // Same eligibility rules as InsertTableCellAnchorTokens (body table, not nested), so
            // this count matches the tables that receive 'E' anchors.
            if (table.Ancestors<Table>().Any())
                continue;
            if (OpenXmlTableEligibilityHelper.ComputeFlag(table) != 'E')
                continue;
            count++;
        }

        return count;
    }

    /// <summary>
    /// Primary stories always render. Even stories render only with the settings flag, and
    /// first-page stories only when their section has titlePg.
    /// </summary>
    private static bool IsStoryActive(DocxStory story, bool evenAndOddHeaders) =>
        story.Kind switch
        {
            DocxStoryKind.Body => true,
            DocxStoryKind.HeaderPrimary or DocxStoryKind.FooterPrimary => true,
            DocxStoryKind.HeaderEven or DocxStoryKind.FooterEven
                => evenAndOddHeaders,
            // First-page stories only count when their section has w:titlePg.
            DocxStoryKind.HeaderFirst or DocxStoryKind.FooterFirst
                => story.OwningSectPr?.Elements<TitlePage>().Any() == true,
            _ => false,
        };

    // Clippit reads the styles and settings parts unconditionally; add minimal
    // ones only where missing — never replace existing parts.
    private static void EnsureRequiredParts(MainDocumentPart mainPart)
    {
        // Existing parts are left as they are; only missing ones are added.
        if (mainPart.StyleDefinitionsPart is null)
        {
            var stylesPart = mainPart.AddNewPart<StyleDefinitionsPart>();
            stylesPart.Styles = MinimalStyles();
            stylesPart.Styles.Save();
        }

        if (mainPart.DocumentSettingsPart is null)
        {
            var settingsPart = mainPart.AddNewPart<DocumentSettingsPart>();
            settingsPart.Settings = new Settings();
            settingsPart.Settings.Save();
        }
    }

    private static Styles MinimalStyles() =>
        new(
            new DocDefaults(),
            new Style(new StyleName { Val = "Normal" }, new PrimaryStyle())
            {
                Type = StyleValues.Paragraph,
                StyleId = "Normal",
                Default = true,
            });

    /// <summary>Builds an in-memory WordprocessingDocument whose body holds clones of
    /// one story's content roots. Styles, numbering, font table and theme are cloned
    /// from the source package; images referenced by the story are copied with
    /// remapped relationship ids; an empty settings part is added.</summary>
    private static byte[] BuildSyntheticStoryDocx(WordprocessingDocument source, DocxStory story)
    {
        var sourceMain = source.MainDocumentPart!;

        using var stream = new MemoryStream();
        using (var synthetic = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            var syntheticMain = synthetic.AddMainDocumentPart();

            var body = new Body();
            foreach (var root in story.ContentRoots)
                body.Append(root.CloneNode(true));
            syntheticMain.Document = new Document(body);

            // Style definitions, numbering, font definitions, and theme from the source package.
            var stylesPart = syntheticMain.AddNewPart<StyleDefinitionsPart>();
            // When the source has no styles part, the minimal Normal style stands in, because
            // Clippit needs one.
            stylesPart.Styles = sourceMain.StyleDefinitionsPart is { } sourceStyles
                ? (Styles)sourceStyles.Styles.CloneNode(true)
                : MinimalStyles();

            if (sourceMain.NumberingDefinitionsPart is { } numberingPart)
            {
                var newNumbering = syntheticMain.AddNewPart<NumberingDefinitionsPart>();
                newNumbering.Numbering = (Numbering)numberingPart.Numbering.CloneNode(true);
            }

            if (sourceMain.FontTablePart is { } fontTablePart)
            {
                var newFonts = syntheticMain.AddNewPart<FontTablePart>();
                newFonts.Fonts = (Fonts)fontTablePart.Fonts.CloneNode(true);
            }

            if (sourceMain.ThemePart is { } themePart)
            {
                var newTheme = syntheticMain.AddNewPart<ThemePart>();
                newTheme.Theme = (Theme)themePart.Theme.CloneNode(true);
            }

            // When a story has no part of its own, its relationship ids resolve against the main
            // part.
            CloneReferencedImageParts(story.Part ?? sourceMain, syntheticMain, body);

            // The synthetic document gets an empty settings part, so source settings such as
            // even/odd headers don't carry over into a single-story conversion.
            var settingsPart = syntheticMain.AddNewPart<DocumentSettingsPart>();
            settingsPart.Settings = new Settings();
            settingsPart.Settings.Save();
            synthetic.MainDocumentPart!.Document.Save();
        }

        return stream.ToArray();
    }

    /// <summary>Blip r:embed and v:imagedata r:id values inside cloned story content
    /// are relative to the story part, not the synthetic main part. Each such id is
    /// mapped to a copied ImagePart on synthMain. Ids that don't resolve to an image
    /// part are left untouched.</summary>
    private static void CloneReferencedImageParts(
        OpenXmlPart sourcePart,
        MainDocumentPart synthMain,
        Body synthBody)
    {
        var ridRemap = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var blip in synthBody.Descendants<Blip>())
        {
            var oldRid = blip.Embed?.Value;
            // Empty or missing ids are skipped and keep their value.
            if (oldRid is null || oldRid.Length == 0)
                continue;

            var newRid = CloneOneImagePart(oldRid);
            if (newRid is not null)
                blip.Embed!.Value = newRid;
        }

        // Same for VML image data (v:imagedata r:id).
        foreach (var imageData in synthBody.Descendants<ImageData>())
        {
            var oldRid = imageData.RelationshipId?.Value;
            if (oldRid is null || oldRid.Length == 0)
                continue;

            var newRid = CloneOneImagePart(oldRid);
            if (newRid is not null)
                imageData.RelationshipId!.Value = newRid;
        }

        string? CloneOneImagePart(string oldRid)
        {
            // A relationship id used more than once maps to the same copied image part, so each
            // image is copied only once per story.
            if (ridRemap.TryGetValue(oldRid, out var mapped))
                return mapped;

            OpenXmlPart imagePart;
            try
            {
                // The ids resolve against the story part the content came from.
                imagePart = sourcePart.GetPartById(oldRid);
            }
            catch (ArgumentOutOfRangeException)
            {
                // Relationship id not present on the source story part.
                return null;
            }

            // Ids that point to non-image parts stay unchanged in the cloned content.
            if (imagePart is not ImagePart sourceImage)
                return null;

            // Keep the source content type for the copied image.
            var clone = synthMain.AddImagePart(sourceImage.ContentType);
            using (var src = sourceImage.GetStream(FileMode.Open, FileAccess.Read))
            using (var dst = clone.GetStream(FileMode.Create, FileAccess.Write))
                src.CopyTo(dst);

            var newRid = synthMain.GetIdOfPart(clone);
            ridRemap[oldRid] = newRid;
            return newRid;
        }
    }

    /// <summary>Converts one story's DOCX bytes to HTML through Clippit and returns
    /// the generated CSS and the inner HTML of the body.</summary>
    private static (string Css, string BodyInner) ConvertStoryToHtml(
        byte[] docxBytes, string cssPrefix)
    {
        var wmlDoc = new WmlDocument("story.docx", docxBytes);
        var settings = new WmlToHtmlConverterSettings
        {
            PageTitle = "preview",
            FabricateCssClasses = true,
            CssClassPrefix = cssPrefix,
            RestrictToSupportedLanguages = false,
            RestrictToSupportedNumberingFormats = false,
            // Images are embedded as PNG data: URIs.
            ImageHandler = ConvertImageToDataUriElement,
        };
        var resultXmlElement = WmlToHtmlConverter.ConvertToHtml(wmlDoc, settings);

        var ns = resultXmlElement.Name.Namespace;
        // Only the first style element's text is used as the story CSS.
        var css = resultXmlElement.Descendants(ns + "style").FirstOrDefault();
        var body = resultXmlElement.Element(ns + "body");

        return (
            Css: css?.Value ?? "",
            BodyInner: body is null ? "" : string.Concat(body.Nodes().Select(n =>
                n.ToString(SaveOptions.DisableFormatting)))
        );
    }

    /// <summary>Encodes Clippit's image as PNG and returns an &lt;img&gt; with a data: URI,
    /// keeping the alt text and style attribute.</summary>
    private static XElement ConvertImageToDataUriElement(ImageInfo imageInfo)
    {
        using var memoryStream = new MemoryStream();
        // Every image is re-encoded as PNG whatever its source format, to match the data URI's
        // media type.
        imageInfo.Image.Save(memoryStream, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
        var base64 = Convert.ToBase64String(memoryStream.ToArray());

        var imgElement = new XElement(Xhtml.img,
            new XAttribute("src", "data:image/png;base64," + base64),
            new XAttribute("alt", imageInfo.AltText ?? string.Empty));

        if (imageInfo.ImgStyleAttribute is not null)
            imgElement.Add(imageInfo.ImgStyleAttribute);

        return imgElement;
    }

    private static byte[] ReadAllBytes(Stream stream)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>Cell and table anchors for top-level body tables — before any per-paragraph work.</summary>
    private static void InsertTableCellAnchorTokens(IReadOnlyList<DocxStory> stories)
    {
        var allTables = stories.SelectMany(s => s.Tables).ToList();

        // tIdx counts every table across all stories, including nested and non-body tables that
        // are skipped. Token table indices are positions in that full list, not a count of
        // tokenized tables.
        for (var tIdx = 0; tIdx < allTables.Count; tIdx++)
        {
            var table = allTables[tIdx];
            if (!OpenXmlTableEligibilityHelper.IsBodyTable(table))
                continue;
            if (table.Ancestors<Table>().Any())
                continue;

            var flag = OpenXmlTableEligibilityHelper.ComputeFlag(table);
            var rows = table.Elements<TableRow>().ToList();

            for (var rIdx = 0; rIdx < rows.Count; rIdx++)
            {
                var cells = rows[rIdx].Elements<TableCell>().ToList();
                for (var cIdx = 0; cIdx < cells.Count; cIdx++)
                {
                    InsertCellAnchorRun(cells[cIdx], tIdx, rIdx, cIdx, flag);
                    // InsertTableLevelRun runs after InsertCellAnchorRun, so the first run it
                    // finds in cell (0,0) is that cell's __SFT_ anchor. The __SFTBL_ token
                    // therefore lands right after it, giving __SFT_t_0_0_f__ then __SFTBL_t_f__.
                    if (rIdx == 0 && cIdx == 0)
                        InsertTableLevelRun(cells[cIdx], tIdx, flag);
                }
            }
        }
    }

    private static void InsertCellAnchorRun(TableCell cell, int tIdx, int rIdx, int cIdx, char flag)
    {
        var para = cell.Elements<Paragraph>().FirstOrDefault();
        if (para is null)
            return;

        var token = $"__SFT_{tIdx}_{rIdx}_{cIdx}_{flag}__";
        var firstRun = para.Elements<Run>().FirstOrDefault();
        var newRun = NewTokenRun(firstRun, token, forceInvisible: true);
        if (firstRun is null)
            para.Append(newRun);
        else
            firstRun.InsertBeforeSelf(newRun);
    }

    private static void InsertTableLevelRun(TableCell cell, int tIdx, char flag)
    {
        var para = cell.Elements<Paragraph>().FirstOrDefault();
        if (para is null)
            return;

        var token = $"__SFTBL_{tIdx}_{flag}__";
        var firstRun = para.Elements<Run>().FirstOrDefault();
        var newRun = NewTokenRun(firstRun, token, forceInvisible: true);
        if (firstRun is null)
            para.Append(newRun);
        else
            firstRun.InsertAfterSelf(newRun);
    }

    private static void PrependParagraphAnchor(Paragraph paragraph, int pIdx)
    {
        var firstRun = paragraph.Elements<Run>().FirstOrDefault();
        var token = $"__SFP_{pIdx}__";
        var newRun = NewTokenRun(firstRun, token, forceInvisible: true);

        if (firstRun is null)
            paragraph.Append(newRun);
        else
            firstRun.InsertBeforeSelf(newRun);
    }

    private static void WrapMarkersInParagraph(Paragraph paragraph, int pIdx)
    {
        var runs = paragraph.Elements<Run>().ToList();
        if (runs.Count == 0)
            return;

        var runTexts = runs.Select(GetRunText).ToArray();
        var runStarts = new int[runs.Count];
        var runEnds = new int[runs.Count];
        var offset = 0;
        for (var i = 0; i < runs.Count; i++)
        {
            runStarts[i] = offset;
            runEnds[i] = offset + runTexts[i].Length;
            offset += runTexts[i].Length;
        }

        var paragraphText = string.Concat(runTexts);
        var matches = MarkerSyntax.Regex.Matches(paragraphText);
        if (matches.Count == 0)
            return;

        // The id counts earlier occurrences of the same field key in this paragraph.
        var idSeenByKey = new Dictionary<string, int>(StringComparer.Ordinal);
        var matchKeys = new List<(Match Match, string FieldKey, int Id)>(matches.Count);
        foreach (Match m in matches)
        {
            var rootKey = m.Groups[2].Value;
            var subKey = m.Groups[3].Value;
            var fieldKey = subKey.Length > 0 ? rootKey + "__DOT__" + subKey : rootKey;
            // The id is the number of earlier matches with the same key in this paragraph. For
            // example, two {{name}} markers get ids 0 and 1, while a {{date}} between them gets 0.
            var id = idSeenByKey.TryGetValue(fieldKey, out var existing) ? existing : 0;
            idSeenByKey[fieldKey] = id + 1;
            matchKeys.Add((m, fieldKey, id));
        }

        // Process matches from last to first so splitting a later match's runs
        // cannot shift an earlier match's offsets.
        for (var mIdx = matchKeys.Count - 1; mIdx >= 0; mIdx--)
        {
            var (match, fieldKey, id) = matchKeys[mIdx];
            var startRunIdx = RunOffsetHelper.FindRunIndex(runStarts, runEnds, match.Index);
            var endRunIdx = RunOffsetHelper.FindRunIndex(runStarts, runEnds, match.Index + match.Length - 1);
            if (startRunIdx < 0 || endRunIdx < 0)
                continue;

            var firstRun = runs[startRunIdx];
            var lastRun = runs[endRunIdx];
            var openInFirst = match.Index - runStarts[startRunIdx];
            // This is an exclusive end offset inside the last run. If the match covers run
            // characters 3..7, closeInLast is 8.
            var closeInLast = match.Index + match.Length - runStarts[endRunIdx];

            if (startRunIdx == endRunIdx)
            {
                // Two cut points give three segments: text before the match, the match itself and
                // text after it. The match segment is dropped because the visible label is
                // re-added as its own run.
                var segments = SplitRunChildrenAt(firstRun, new[] { openInFirst, closeInLast });
                var beforeChildren = segments[0];
                var trailingChildren = segments[2];

                ReplaceRunContent(firstRun, beforeChildren);

                var open = NewTokenRun(firstRun,
                    $"__SFMS_{pIdx}_{id}_{fieldKey}_MID_",
                    forceInvisible: true);
                var mid = NewTokenRun(firstRun, match.Value, forceInvisible: false);
                var close = NewTokenRun(firstRun, "__SFME__", forceInvisible: true);

                firstRun.InsertAfterSelf(open);
                open.InsertAfterSelf(mid);
                mid.InsertAfterSelf(close);

                if (trailingChildren.Count > 0)
                {
                    var trailing = NewRunLike(firstRun, forceInvisible: false);
                    ReplaceRunContent(trailing, trailingChildren);
                    close.InsertAfterSelf(trailing);
                }
            }
            else
            {
                // Multi-run match: truncate the first run at the match start, keep
                // only the text after the match in the last run, and remove the
                // runs fully covered in between.
                var firstSegments = SplitRunChildrenAt(firstRun, new[] { openInFirst });
                ReplaceRunContent(firstRun, firstSegments[0]);

                var endSegments = SplitRunChildrenAt(lastRun, new[] { closeInLast });
                // Only the text after the match stays in the last run; the matched part becomes
                // the label run.
                ReplaceRunContent(lastRun, endSegments[1]);

                // The runs list is a snapshot taken before any edits. Matches are processed in
                // reverse, so the indices for earlier matches still point at unchanged runs.
                for (var middle = startRunIdx + 1; middle <= endRunIdx - 1; middle++)
                    runs[middle].Remove();

                // The token runs copy formatting from the first run, so the label keeps the style
                // of the marker's start.
                var midOpen = NewTokenRun(firstRun,
                    $"__SFMS_{pIdx}_{id}_{fieldKey}_MID_",
                    forceInvisible: true);
                var midLabel = NewTokenRun(firstRun, match.Value, forceInvisible: false);
                var midClose = NewTokenRun(firstRun, "__SFME__", forceInvisible: true);
                firstRun.InsertAfterSelf(midOpen);
                midOpen.InsertAfterSelf(midLabel);
                midLabel.InsertAfterSelf(midClose);
            }
        }
    }

    private static void WrapHighlightsInParagraph(Paragraph paragraph, int pIdx)
    {
        var runs = paragraph.Elements<Run>().ToList();
        if (runs.Count == 0)
            return;

        // Token runs added by earlier passes must not break or join a highlight
        // range; they are left out of the range computation.
        var body = runs.Where(r => !RendererTokens.IsMarkerLikeRun(GetRunText(r))).ToList();
        if (body.Count == 0)
            return;

        var runStarts = new int[body.Count];
        var runEnds = new int[body.Count];
        var offset = 0;
        for (var i = 0; i < body.Count; i++)
        {
            runStarts[i] = offset;
            var len = GetRunText(body[i]).Length;
            runEnds[i] = offset + len;
            offset += len;
        }

        // Build [start, endExclusive) index ranges of consecutive highlighted
        // runs. Adjacency is over BODY runs only (markers/anchors do not split).
        var ranges = new List<(int Start, int End)>();
        var rangeStart = -1;
        for (var i = 0; i < body.Count; i++)
        {
            if (HasHighlight(body[i]))
            {
                if (rangeStart < 0) rangeStart = i;
                continue;
            }

            if (rangeStart >= 0)
            {
                ranges.Add((rangeStart, i));
                rangeStart = -1;
            }
        }

        if (rangeStart >= 0) ranges.Add((rangeStart, body.Count));
        if (ranges.Count == 0) return;

        // Ranges are handled last to first so inserting token runs can't disturb runs that belong
        // to earlier ranges.
        for (var rIdx = ranges.Count - 1; rIdx >= 0; rIdx--)
        {
            var (start, endExclusive) = ranges[rIdx];
            var startRun = body[start];
            var endRun = body[endExclusive - 1];
            // Offsets are measured over body runs only, so they exclude token text added by
            // earlier passes. For example, runs "ab" and "cde" highlighted give origin 0 and
            // length 5.
            var originStart = runStarts[start];
            var length = runEnds[endExclusive - 1] - originStart;
            // Ranges shorter than two characters, or blank after trimming, get no tokens.
            if (length < RendererTokens.MinHighlightChars) continue;

            var sb = new StringBuilder();
            for (var i = start; i < endExclusive; i++)
                sb.Append(GetRunText(body[i]));
            if (sb.ToString().Trim().Length < RendererTokens.MinHighlightChars) continue;

            var open = NewTokenRun(startRun,
                $"__SFHLS_{pIdx}_{originStart}_{length}_MID_",
                forceInvisible: true);
            var close = NewTokenRun(startRun, "__SFHLE__", forceInvisible: true);

            // Insert around the range boundary runs in place.
            startRun.InsertBeforeSelf(open);
            endRun.InsertAfterSelf(close);
        }
    }

    private static bool HasHighlight(Run run) =>
        run.RunProperties?.Highlight?.Val is { } hl
        && hl.Value != HighlightColorValues.None;

    private static string GetRunText(Run run) => OpenXmlRunEditor.GetRunText(run);

    // Run splitting and cloning are delegated to OpenXmlRunEditor.
    private static List<List<OpenXmlElement>> SplitRunChildrenAt(
        Run run, IReadOnlyList<int> cutPoints) => OpenXmlRunEditor.SplitRunChildrenAt(run, cutPoints);

    private static void ReplaceRunContent(Run run, IEnumerable<OpenXmlElement> newChildren) =>
        OpenXmlRunEditor.ReplaceRunContent(run, newChildren);

    private static Run NewRunLike(Run donor, bool forceInvisible = false) =>
        OpenXmlRunEditor.NewRunLike(donor, forceInvisible);

    private static Run NewTokenRun(Run? donor, string text, bool forceInvisible = false) =>
        OpenXmlRunEditor.NewTokenRun(donor, text, forceInvisible);

    /// <summary>Replaces every span whose whole content is one or more known tokens
    /// with the bare tokens.</summary>
    private static string UnwrapTokenSpans(string html)
    {
        return UnwrapAllTokenSpan.Replace(html, "$1");
    }

    /// <summary>Finds CSS classes whose rules look like list-number boxes (inline-block,
    /// zero text-indent, min-width) and adds class="sf-lnum" to their spans whose
    /// decoded content is not blank.</summary>
    private static string ApplyListNumberMarkerClass(string html)
    {
        var htmlClasses = new HashSet<string>(StringComparer.Ordinal);
        // The CSS rules sit in the same HTML string, in the head style block, so the whole
        // document is scanned.
        foreach (Match rule in CssRulePattern.Matches(html))
        {
            var selector = rule.Groups[1].Value;
            var body = rule.Groups[2].Value;
            if (!body.Contains("display: inline-block", StringComparison.Ordinal)
                || !body.Contains("text-indent: 0", StringComparison.Ordinal)
                || !body.Contains("min-width:", StringComparison.Ordinal))
                continue;

            var dot = selector.IndexOf('.');
            if (dot >= 0)
                htmlClasses.Add(selector[(dot + 1)..]);
        }
        if (htmlClasses.Count == 0)
            return html;

        foreach (var cls in htmlClasses)
        {
            // Only spans whose class attribute is exactly this single class match; spans carrying
            // extra classes are left alone.
            var markerSpan = new Regex(
                "<span class=\"" + Regex.Escape(cls) + "\">(.*?)</span>",
                RegexOptions.Compiled | RegexOptions.Singleline);
            html = markerSpan.Replace(html, m =>
            {
                var payload = m.Groups[1].Value;
                // Non-breaking spaces are trimmed as well, so empty number boxes that hold only
                // &nbsp; don't get sf-lnum.
                var plain = System.Net.WebUtility.HtmlDecode(payload).Trim(' ', '\u00A0');
                return plain.Length == 0
                    ? m.Value
                    : $"<span class=\"{cls} sf-lnum\">{payload}</span>";
            });
        }

        return html;
    }
}
