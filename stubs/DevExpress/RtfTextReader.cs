// Part of the stand-in for DevExpress RichEdit (DevExpress cannot be had here): a plain RTF reader
// that keeps only the text. It walks groups and control words; \par, \line, \row and \sect end a
// paragraph, \tab and \cell give a tab; \'hh bytes are decoded with the code page of the current
// font's \fcharset (else \ansicpg, else 1252), multi-byte code pages included, and the text is
// composed to NFC; \uN gives the UTF-16 unit N and skips the \ucN fallback characters after it;
// list numbers written as \listtext are kept as text. Destinations that hold no body text are
// skipped: \fonttbl (read only for the fonts' charsets), \colortbl, \stylesheet, \info, \pict,
// headers, footers, footnotes, field instructions, \bin data and every \* group.
// What it does not do: formatting, tables, lists, pictures, objects, or any RTF writing.
using System.Text;

namespace DevExpress.XtraRichEdit;

internal static class RtfTextReader
{
    private static readonly HashSet<string> SkippedDestinations = new(StringComparer.Ordinal)
    {
        "fonttbl", "colortbl", "stylesheet", "info", "pict", "object", "fldinst", "header", "headerl", "headerr",
        "headerf", "footer", "footerl", "footerr", "footerf", "footnote", "annotation", "listtable",
        "listoverridetable", "revtbl", "rsidtbl", "xmlnstbl", "latentstyles", "themedata", "colorschememapping",
        "datastore", "generator", "filetbl", "pgdsctbl", "bkmkstart", "bkmkend", "nonshppict", "shppict",
        "txe", "sp", "sn", "sv", "template", "userprops", "docvar", "pntxta", "pntxtb",
    };

    private sealed class GroupState
    {
        public bool Skip;
        public bool FontTable;
        public int UnicodeSkip = 1;
        public int Font = -1;

        public GroupState Copy() => (GroupState)MemberwiseClone();
    }

    public static List<string> ReadParagraphs(byte[] rtf)
    {
        if (rtf.Length < 5 || Encoding.ASCII.GetString(rtf, 0, 5) != "{\\rtf")
            throw new InvalidDataException("The input is not an RTF document.");

        var paragraphs = new List<string>();
        var text = new StringBuilder();
        var pendingBytes = new List<byte>();
        var fontCodePages = new Dictionary<int, int>();
        var documentCodePage = 1252;
        var defaultFont = -1;
        var fontBeingDefined = -1;
        var stack = new Stack<GroupState>();
        var state = new GroupState();
        var fallbackToSkip = 0;
        var firstInGroup = false;

        Encoding CurrentEncoding()
        {
            var font = state.Font >= 0 ? state.Font : defaultFont;
            var codePage = fontCodePages.TryGetValue(font, out var cp) && cp != 0 ? cp : documentCodePage;
            return GetEncoding(codePage);
        }

        void FlushBytes()
        {
            if (pendingBytes.Count == 0) return;
            text.Append(CurrentEncoding().GetString(pendingBytes.ToArray()));
            pendingBytes.Clear();
        }

        void Emit(char c)
        {
            FlushBytes();
            if (!state.Skip) text.Append(c);
        }

        void EndParagraph()
        {
            FlushBytes();
            if (state.Skip) return;
            paragraphs.Add(Composed(text));
            text.Clear();
        }

        var i = 0;
        while (i < rtf.Length)
        {
            var b = rtf[i];
            if (b == (byte)'{')
            {
                FlushBytes();
                stack.Push(state);
                state = state.Copy();
                fallbackToSkip = 0;
                firstInGroup = true;
                i++;
                continue;
            }

            if (b == (byte)'}')
            {
                FlushBytes();
                if (stack.Count == 0) break;
                state = stack.Pop();
                fallbackToSkip = 0;
                firstInGroup = false;
                i++;
                continue;
            }

            if (b is (byte)'\r' or (byte)'\n')
            {
                i++;
                continue;
            }

            var wasFirst = firstInGroup;
            firstInGroup = false;

            if (b == (byte)'\\')
            {
                if (i + 1 >= rtf.Length) break;
                var next = rtf[i + 1];

                if (IsLetter(next))
                {
                    var start = i + 1;
                    var end = start;
                    while (end < rtf.Length && IsLetter(rtf[end])) end++;
                    var word = Encoding.ASCII.GetString(rtf, start, end - start);
                    int? parameter = null;
                    var paramStart = end;
                    if (end < rtf.Length && (rtf[end] == (byte)'-' || IsDigit(rtf[end])))
                    {
                        end++;
                        while (end < rtf.Length && IsDigit(rtf[end])) end++;
                        if (int.TryParse(Encoding.ASCII.GetString(rtf, paramStart, end - paramStart), out var p))
                            parameter = p;
                    }
                    if (end < rtf.Length && rtf[end] == (byte)' ') end++;
                    i = end;

                    if (word == "bin")
                    {
                        // Binary data follows the space: skipped whole.
                        i += Math.Max(0, parameter ?? 0);
                        continue;
                    }

                    if (fallbackToSkip > 0 && word != "u")
                    {
                        fallbackToSkip--;
                        continue;
                    }

                    if (wasFirst && SkippedDestinations.Contains(word))
                    {
                        FlushBytes();
                        if (word == "fonttbl") state.FontTable = true;
                        state.Skip = true;
                        continue;
                    }

                    switch (word)
                    {
                        case "ansicpg" when parameter is > 0:
                            documentCodePage = parameter.Value;
                            break;
                        case "deff" when parameter is not null:
                            defaultFont = parameter.Value;
                            break;
                        case "f" when parameter is not null:
                            FlushBytes();
                            if (state.FontTable) fontBeingDefined = parameter.Value;
                            else state.Font = parameter.Value;
                            break;
                        case "fcharset" when state.FontTable && fontBeingDefined >= 0 && parameter is not null:
                            fontCodePages[fontBeingDefined] = CharsetToCodePage(parameter.Value, documentCodePage);
                            break;
                        case "cpg" when state.FontTable && fontBeingDefined >= 0 && parameter is > 0:
                            fontCodePages[fontBeingDefined] = parameter.Value;
                            break;
                        case "uc" when parameter is >= 0:
                            state.UnicodeSkip = parameter.Value;
                            break;
                        case "u" when parameter is not null:
                            var unit = parameter.Value < 0 ? parameter.Value + 65536 : parameter.Value;
                            Emit((char)unit);
                            fallbackToSkip = state.UnicodeSkip;
                            break;
                        case "par" or "line" or "row" or "sect" or "page":
                            if (word is "sect" or "page" && text.Length == 0 && pendingBytes.Count == 0)
                                break; // usually follows a \par: no empty paragraph for it
                            if (word == "row" && text.Length > 0 && text[^1] == '\t')
                                text.Length--;
                            EndParagraph();
                            break;
                        case "tab" or "cell":
                            Emit('\t');
                            break;
                        case "emdash": Emit('\u2014'); break;
                        case "endash": Emit('\u2013'); break;
                        case "bullet": Emit('\u2022'); break;
                        case "lquote": Emit('\u2018'); break;
                        case "rquote": Emit('\u2019'); break;
                        case "ldblquote": Emit('\u201C'); break;
                        case "rdblquote": Emit('\u201D'); break;
                    }

                    continue;
                }

                // Control symbols.
                i += 2;
                switch ((char)next)
                {
                    case '*':
                        FlushBytes();
                        state.Skip = true;
                        break;
                    case '\'':
                        if (i + 2 <= rtf.Length && TryHex(rtf[i], rtf[i + 1], out var value))
                        {
                            i += 2;
                            if (fallbackToSkip > 0) { fallbackToSkip--; break; }
                            if (!state.Skip) pendingBytes.Add(value);
                        }
                        break;
                    case '\\' or '{' or '}':
                        if (fallbackToSkip > 0) { fallbackToSkip--; break; }
                        Emit((char)next);
                        break;
                    case '~':
                        Emit('\u00A0');
                        break;
                    case '_':
                        Emit('\u2011');
                        break;
                    case '\r' or '\n':
                        EndParagraph();
                        break;
                    // \- (optional hyphen), \: (subentry) and the rest carry no text.
                }

                continue;
            }

            i++;
            if (fallbackToSkip > 0)
            {
                fallbackToSkip--;
                continue;
            }
            if (state.FontTable && b == (byte)';')
            {
                fontBeingDefined = -1;
                continue;
            }
            if (state.Skip)
                continue;
            // Plain text is in the current code page, like \'hh bytes.
            pendingBytes.Add(b);
        }

        FlushBytes();
        if (text.Length > 0)
            paragraphs.Add(Composed(text));
        return paragraphs;
    }

    // cp1258 (Vietnamese) writes tone marks as combining characters: the text is composed (NFC).
    private static string Composed(StringBuilder text) => text.ToString().Normalize(NormalizationForm.FormC);

    private static bool IsLetter(byte b) => b is >= (byte)'a' and <= (byte)'z' or >= (byte)'A' and <= (byte)'Z';

    private static bool IsDigit(byte b) => b is >= (byte)'0' and <= (byte)'9';

    private static bool TryHex(byte high, byte low, out byte value)
    {
        value = 0;
        var h = HexValue(high);
        var l = HexValue(low);
        if (h < 0 || l < 0) return false;
        value = (byte)(h * 16 + l);
        return true;
    }

    private static int HexValue(byte b) => b switch
    {
        >= (byte)'0' and <= (byte)'9' => b - '0',
        >= (byte)'a' and <= (byte)'f' => b - 'a' + 10,
        >= (byte)'A' and <= (byte)'F' => b - 'A' + 10,
        _ => -1,
    };

    private static int CharsetToCodePage(int charset, int documentCodePage) => charset switch
    {
        0 or 1 => documentCodePage,
        2 => 1252, // symbol fonts: the bytes are glyph numbers; 1252 is the nearest guess
        77 => 10000,
        128 => 932,
        129 => 949,
        130 => 1361,
        134 => 936,
        136 => 950,
        161 => 1253,
        162 => 1254,
        163 => 1258,
        177 => 1255,
        178 => 1256,
        186 => 1257,
        204 => 1251,
        222 => 874,
        238 => 1250,
        254 => 437,
        255 => 850,
        _ => documentCodePage,
    };

    internal static Encoding GetEncoding(int codePage)
    {
        try
        {
            return CodePagesEncodingProvider.Instance.GetEncoding(codePage) ?? Encoding.GetEncoding(codePage);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        {
            return CodePagesEncodingProvider.Instance.GetEncoding(1252)!;
        }
    }
}
