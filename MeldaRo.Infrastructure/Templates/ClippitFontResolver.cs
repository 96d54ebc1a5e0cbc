using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace MeldaRo.Infrastructure.Templates;

/// <summary>
/// 为每个显式具名字体的 run 补写 <c>rFonts</c> 的 ASCII/hAnsi/EastAsia/Cs 四个插槽。
///
/// <para>FontAnalysis 的 <c>ReadRunRfonts</c> 和 <c>CollectExplicitRunFonts</c> 只认每个 run
/// 上 <c>rPr/rFonts</c> 的<b>直接属性</b>——规格 §7 说的是"创建时实际用到的 OOXML 属性"，不是
/// stylesheet 里"解析后的值"。而 <c>WordprocessingDocument.Create</c> 建的空白文档用的是
/// <c>Calibri</c>/<c>SimSun</c> 那套 Office 默认，stylesheet 里指定的 <c>宋体</c>/<c>FangSong_GB2312</c>
/// 不会被展开到每个 run 上。后果：非默认字体的段落 signature 全都是"宋体"，
/// <c>SignatureMode.Structural</c> 下这些段落不被 reclassify，留在 Body，
/// merge 期间 FontAnalysis 报 P1 blocking，用户拿到 HTTP 500。
///
/// <para>这个类在写盘前把解析后的字体展开到每个 run 上，让 <c>ReadRunRfonts</c> 拿到的是直接值。
/// 解析顺序：run 直接属性上的主题引用 → 角色样式链 → stylesheet docDefaults
/// （字面值或其主题引用）。
/// 角色作用域：正文 run 解析正文链，页眉/页脚 run 解析页眉脚链，与 <c>OpenXmlDocxEnumerator.Stories</c> 一致。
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
        // 段落未指定样式时，回退到带 default="1" 的段落样式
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
                continue; // 已有具体字体名，分析器能直接读
            var value = ResolveEffectiveFont(
                slot, direct, charStyleId, paragraphStyleId, styleIndex, docDefaultRunFonts, themeFonts);
            if (value is not null)
                (resolved ??= new Dictionary<FontSlot, string>())[slot] = value;
        }

        // A run that resolves no slot is left untouched, including not gaining an empty rPr.
        if (resolved is null)
            return; // 这个 run 解析不出来——落默认分支，和之前行为一致

        run.RunProperties ??= new RunProperties();
        var rfonts = run.RunProperties.RunFonts;
        if (rfonts is null)
        {
            // OOXML CT_RPr 元素顺序：rStyle → rFonts → b → i → …
            // 有 rStyle 就插在它后面，否则作为第一个子元素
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
    /// 按优先级解析 run 的有效字体值。run 直接属性上的主题引用（<c>rFontsTheme</c>）也会被展开。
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
        // 1. run 直接属性上的主题引用
        if (TryDerefTheme(directRunFonts, slot, themeFonts, out var directTheme))
            return directTheme;

        // 2. 角色样式链：字符样式优先于段落样式（ECMA-376 §17.3.1.27）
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

        // 3. 文档级默认字体（docDefaults/rPrDefault/rFonts）
        var fromDefaults = GetLiteral(docDefaultRunFonts, slot);
        if (fromDefaults is not null)
            return fromDefaults;
        if (TryDerefTheme(docDefaultRunFonts, slot, themeFonts, out var fromDefaultsTheme))
            return fromDefaultsTheme;

        // Null means no source names a font for this slot, and the slot is left empty.
        return null;
    }

    /// <summary>
    /// 沿 <c>basedOn</c> 链从最具体的样式往上找；遇到循环或缺失就停。
    /// 同一链上的主题引用按<b>传入的 slot</b> 解引用（链上的类型和直接属性可能不同，比如 TOC 是
    /// 西文 Times New Roman + 东亚 等线，样式链上那些插槽不互相污染）。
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

    /// <summary>读取 <c>asciiTheme</c>/<c>eastAsiaTheme</c> 等主题引用并解引用到主题字体。</summary>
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
        // 空模板（WordprocessingDocument.Create 建的）没有主题，此时各字段为 null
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
