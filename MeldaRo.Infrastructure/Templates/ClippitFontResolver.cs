using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace MeldaRo.Infrastructure.Templates;

/// <summary>
/// Fills in the four <c>rFonts</c> slots (ASCII/hAnsi/EastAsia/Cs) of every run whose font is
/// named explicitly.
///
/// <para>A font analysis that reads each run's <c>rPr/rFonts</c> sees only its <b>direct
/// properties</b>, the OOXML attributes actually written, not the values the stylesheet resolves
/// to. A blank document made by <c>WordprocessingDocument.Create</c> uses the Office defaults
/// (<c>Calibri</c>/<c>SimSun</c>), and fonts the stylesheet names, such as <c>宋体</c> or
/// <c>FangSong_GB2312</c>, are not spread onto each run, so every paragraph in a non-default
/// font reads as "宋体".
///
/// <para>This class spreads the resolved fonts onto each run before the document is written, so
/// a reader of the runs gets direct values. Resolution order: a theme reference on the run's
/// direct properties → the role's style chain → the stylesheet's docDefaults (a literal value or
/// its theme reference).
/// Role scope: body runs resolve the body chain, header and footer runs the header/footer chain,
/// as in <c>OpenXmlDocxEnumerator.Stories</c>.
/// </summary>
internal static class ClippitFontResolver
{
    private enum FontSlot { Ascii, HighAnsi, EastAsia, ComplexScript }
    private static readonly FontSlot[] AllSlots =
        [FontSlot.Ascii, FontSlot.HighAnsi, FontSlot.EastAsia, FontSlot.ComplexScript];

    public static void ResolveAndStampFonts(WordprocessingDocument doc)
    {
        var mainPart = doc.MainDocumentPart;
        if (mainPart is null)
            return;

        var styles = mainPart.StyleDefinitionsPart?.Styles;
        var styleIndex = BuildStyleIndex(styles);
        // Only the first docDefaults/rPrDefault/rPr/rFonts is read. A missing level at any step
        // leaves defaults as null.
        var defaultRunFonts = styles?.Elements<DocDefaults>().FirstOrDefault()
            ?.Elements<RunPropertiesDefault>().FirstOrDefault()
            ?.Elements<RunPropertiesBaseStyle>().FirstOrDefault()
            ?.Elements<RunFonts>().FirstOrDefault();
        // A paragraph with no style of its own falls back to the paragraph style marked default="1".
        var defaultParagraphStyleId = styles?.Elements<Style>()
            .FirstOrDefault(s => s.Type?.Value == StyleValues.Paragraph && (s.Default?.Value ?? false))
            ?.StyleId?.Value;
        // With no theme part, every map entry is null, so every theme reference resolves to null
        // and falls through.
        var themeFonts = BuildThemeFontMap(mainPart.ThemePart?.Theme);

        foreach (var story in OpenXmlDocxEnumerator.Stories(doc))
        {
            foreach (var para in story.Paragraphs)
            {
                // A paragraph with no pStyle uses the default paragraph style. If there is none,
                // the style chain is skipped and docDefaults decides.
                var paragraphStyleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value
                                       ?? defaultParagraphStyleId;
                // Only direct Run children are stamped. Runs nested in hyperlinks or other
                // containers inside the paragraph are not visited here.
                foreach (var run in para.Elements<Run>())
                    StampRun(run, paragraphStyleId, styleIndex, defaultRunFonts, themeFonts);
            }
        }
    }

    private static void StampRun(
        Run run,
        string? paragraphStyleId,
        IReadOnlyDictionary<(StyleValues Type, string StyleId), Style> styleIndex,
        RunFonts? docDefaultRunFonts,
        ThemeFontMap themeFonts)
    {
        var direct = run.RunProperties?.RunFonts;
        var charStyleId = run.RunProperties?.RunStyle?.Val?.Value;

        Dictionary<FontSlot, string>? resolved = null;
        // The resolved dictionary is created lazily, so runs needing nothing allocate nothing.
        foreach (var slot in AllSlots)
        {
            if (GetLiteral(direct, slot) is not null)
                continue; // a font name is already there for the analysis to read
            var value = ResolveEffectiveFont(
                slot, direct, charStyleId, paragraphStyleId, styleIndex, docDefaultRunFonts, themeFonts);
            if (value is not null)
                (resolved ??= new Dictionary<FontSlot, string>())[slot] = value;
        }

        // A run that resolves no slot is left untouched, including not gaining an empty rPr.
        if (resolved is null)
            return; // nothing resolves for this run: it keeps the default, as before

        run.RunProperties ??= new RunProperties();
        var rfonts = run.RunProperties.RunFonts;
        if (rfonts is null)
        {
            rfonts = new RunFonts();
            // The new rFonts goes directly after rStyle, or first in rPr, to keep the schema order
            // rStyle → rFonts → b → i.
            if (run.RunProperties.RunStyle is { } runStyle)
                runStyle.InsertAfterSelf(rfonts);
            else
                run.RunProperties.PrependChild(rfonts);
        }

        // An existing rFonts is kept, including its theme attributes. Only the literal attributes
        // of resolved slots are written.
        foreach (var (slot, value) in resolved)
            SetLiteral(rfonts, slot, value);
    }

    /// <summary>
    /// Resolves the run's effective font by priority. A theme reference in the run's direct properties
    /// (<c>rFontsTheme</c>) is expanded too.
    /// </summary>
    private static string? ResolveEffectiveFont(
        FontSlot slot,
        RunFonts? directRunFonts,
        string? charStyleId,
        string? paragraphStyleId,
        IReadOnlyDictionary<(StyleValues Type, string StyleId), Style> styleIndex,
        RunFonts? docDefaultRunFonts,
        ThemeFontMap themeFonts)
    {
        // 1. A theme reference in the run's direct properties
        if (TryDerefTheme(directRunFonts, slot, themeFonts, out var directTheme))
            return directTheme;

        // 2. The role's style chain: the character style before the paragraph style (ECMA-376 §17.3.1.27)
        if (charStyleId is not null)
        {
            var hit = ResolveFromStyleChain(
                charStyleId, StyleValues.Character, slot, styleIndex, themeFonts);
            if (hit is not null)
                return hit;
        }
        if (paragraphStyleId is not null)
        {
            var hit = ResolveFromStyleChain(
                paragraphStyleId, StyleValues.Paragraph, slot, styleIndex, themeFonts);
            if (hit is not null)
                return hit;
        }

        // 3. The document's default font (docDefaults/rPrDefault/rFonts)
        var fromDefaults = GetLiteral(docDefaultRunFonts, slot);
        if (fromDefaults is not null)
            return fromDefaults;
        if (TryDerefTheme(docDefaultRunFonts, slot, themeFonts, out var fromDefaultsTheme))
            return fromDefaultsTheme;

        // Null means no source names a font for this slot, and the slot is left empty.
        return null;
    }

    /// <summary>
    /// Walks the <c>basedOn</c> chain up from the most specific style; stops at a cycle or a missing
    /// style. Theme references on the chain are resolved for the <b>slot passed in</b> (the chain's
    /// slots may differ from each other and from the direct properties, e.g. a TOC style with
    /// Western Times New Roman and East Asian DengXian, so one slot never leaks into another).
    /// </summary>
    private static string? ResolveFromStyleChain(
        string startStyleId,
        StyleValues type,
        FontSlot slot,
        IReadOnlyDictionary<(StyleValues Type, string StyleId), Style> styleIndex,
        ThemeFontMap themeFonts)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        string? styleId = startStyleId;
        // seen.Add returns false on a revisited id, so a basedOn cycle such as A→B→A ends after
        // two styles instead of looping.
        while (styleId is not null && seen.Add(styleId))
        {
            // Lookup uses the starting type for the whole chain. A basedOn target of a different
            // type, or an id that does not exist, ends the walk.
            if (!styleIndex.TryGetValue((type, styleId), out var style))
                break;
            var rfonts = style.StyleRunProperties?.Elements<RunFonts>().FirstOrDefault();

            // Within one style, a literal beats a theme reference for the same slot. If the style
            // has neither, the walk moves to its basedOn parent.
            var literal = GetLiteral(rfonts, slot);
            if (literal is not null)
                return literal;
            if (TryDerefTheme(rfonts, slot, themeFonts, out var resolvedTheme))
                return resolvedTheme;

            styleId = style.BasedOn?.Val?.Value;
        }
        return null;
    }

    private static Dictionary<(StyleValues, string), Style> BuildStyleIndex(Styles? styles)
    {
        // The key includes the type, so a character style and a paragraph style that share an id
        // stay distinct.
        var index = new Dictionary<(StyleValues Type, string StyleId), Style>();
        if (styles is null)
            return index;
        foreach (var style in styles.Elements<Style>())
        {
            var styleId = style.StyleId?.Value;
            var type = style.Type?.Value;
            // Styles without an id or a type are not indexed and cannot be reached by id. A later
            // duplicate (type, id) replaces an earlier one.
            if (styleId is not null && type is not null)
                index[(type.Value, styleId)] = style;
        }
        return index;
    }

    private static string? GetLiteral(RunFonts? rf, FontSlot slot) => slot switch
    {
        FontSlot.Ascii => rf?.Ascii?.Value,
        FontSlot.HighAnsi => rf?.HighAnsi?.Value,
        FontSlot.EastAsia => rf?.EastAsia?.Value,
        FontSlot.ComplexScript => rf?.ComplexScript?.Value,
        _ => null,
    };

    private static void SetLiteral(RunFonts rf, FontSlot slot, string value)
    {
        switch (slot)
        {
            case FontSlot.Ascii: rf.Ascii = value; break;
            case FontSlot.HighAnsi: rf.HighAnsi = value; break;
            case FontSlot.EastAsia: rf.EastAsia = value; break;
            case FontSlot.ComplexScript: rf.ComplexScript = value; break;
        }
    }

    /// <summary>Reads a theme reference such as <c>asciiTheme</c>/<c>eastAsiaTheme</c> and resolves it to the theme font.</summary>
    private static bool TryDerefTheme(RunFonts? rf, FontSlot slot, ThemeFontMap themeFonts, out string? value)
    {
        value = null;
        ThemeFontValues? themeRef = slot switch
        {
            FontSlot.Ascii => rf?.AsciiTheme?.Value,
            FontSlot.HighAnsi => rf?.HighAnsiTheme?.Value,
            FontSlot.EastAsia => rf?.EastAsiaTheme?.Value,
            FontSlot.ComplexScript => rf?.ComplexScriptTheme?.Value,
            _ => null,
        };
        if (themeRef is null)
            return false;
        value = themeFonts.Resolve(themeRef.Value);
        return value is not null;
    }

    private static ThemeFontMap BuildThemeFontMap(DocumentFormat.OpenXml.Drawing.Theme? theme)
    {
        // A blank template (made by WordprocessingDocument.Create) has no theme; every field is then null.
        var scheme = theme?.ThemeElements?.FontScheme;
        var major = scheme?.MajorFont;
        var minor = scheme?.MinorFont;
        return new ThemeFontMap(
            major?.LatinFont?.Typeface,
            minor?.LatinFont?.Typeface,
            major?.EastAsianFont?.Typeface,
            minor?.EastAsianFont?.Typeface,
            major?.ComplexScriptFont?.Typeface,
            minor?.ComplexScriptFont?.Typeface);
    }

    private readonly record struct ThemeFontMap(
        string? MajorLatin, string? MinorLatin,
        string? MajorEastAsia, string? MinorEastAsia,
        string? MajorComplexScript, string? MinorComplexScript)
    {
        public string? Resolve(ThemeFontValues themeRef)
        {
            string? value;
            // Ascii and hAnsi both read the theme's Latin typeface. The Bidi references read the
            // complex-script typeface. Any other theme reference yields null.
            if (themeRef == ThemeFontValues.MajorAscii || themeRef == ThemeFontValues.MajorHighAnsi)
                value = MajorLatin;
            else if (themeRef == ThemeFontValues.MinorAscii || themeRef == ThemeFontValues.MinorHighAnsi)
                value = MinorLatin;
            else if (themeRef == ThemeFontValues.MajorEastAsia)
                value = MajorEastAsia;
            else if (themeRef == ThemeFontValues.MinorEastAsia)
                value = MinorEastAsia;
            else if (themeRef == ThemeFontValues.MajorBidi)
                value = MajorComplexScript;
            else if (themeRef == ThemeFontValues.MinorBidi)
                value = MinorComplexScript;
            else
                value = null;
            // An empty typeface counts as unresolved, so an empty string is never stamped into a
            // slot and the resolver falls through to the next source.
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
