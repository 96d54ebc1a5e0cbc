// Part of the stand-in for DevExpress RichEdit (DevExpress cannot be had here): writes a PDF 1.4 of
// plain paragraphs. Text is set in the standard Type 1 font Courier at 11 pt (every glyph 0.6 em
// wide, so wrapping by character count is exact), wrapped at spaces (long words are cut), one line
// per 14 pt, paginated, with a cross-reference table whose offsets are the real byte offsets.
// Text outside WinAnsiEncoding (cp1252) is transliterated: accents the encoding lacks are dropped
// (Vietnamese "ệ" → "e", "đ" → "d"), anything still outside it becomes '?'. Tabs become four spaces.
// What it does not do: fonts other than Courier, formatting, images, tables, headers or footers.
using System.Globalization;
using System.Text;

namespace DevExpress.XtraRichEdit;

internal static class PdfTextWriter
{
    private const double FontSize = 11;
    private const double Leading = 14;
    private const double CharWidth = FontSize * 0.6;

    public static void Write(Stream output, IReadOnlyList<string> paragraphs, double pageWidth, double pageHeight, double margin)
    {
        var maxChars = Math.Max(1, (int)((pageWidth - 2 * margin) / CharWidth));
        var linesPerPage = Math.Max(1, (int)((pageHeight - 2 * margin) / Leading));
        var lines = paragraphs.SelectMany(p => Wrap(ToWinAnsi(p), maxChars)).ToList();
        var pages = lines.Chunk(linesPerPage).ToList();
        if (pages.Count == 0)
            pages.Add([]);

        // Objects: 1 catalog, 2 page tree, 3 font, 4 info, then a page and its content per page.
        var objects = new List<byte[]>
        {
            Ascii("<< /Type /Catalog /Pages 2 0 R >>"),
            Ascii($"<< /Type /Pages /Kids [{string.Join(" ", pages.Select((_, i) => $"{5 + 2 * i} 0 R"))}] /Count {pages.Count} >>"),
            Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>"),
            Ascii("<< /Producer (MeldaRo stand-in for DevExpress RichEdit) >>"),
        };
        for (var i = 0; i < pages.Count; i++)
        {
            var content = PageContent(pages[i], margin, pageHeight - margin - FontSize);
            objects.Add(Ascii($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Num(pageWidth)} {Num(pageHeight)}] " +
                              $"/Resources << /Font << /F1 3 0 R >> >> /Contents {6 + 2 * i} 0 R >>"));
            objects.Add([.. Ascii($"<< /Length {content.Length} >>\nstream\n"), .. content, .. Ascii("\nendstream")]);
        }

        using var pdf = new MemoryStream();
        pdf.Write(Ascii("%PDF-1.4\n"));
        pdf.Write([(byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n']);
        var offsets = new long[objects.Count];
        for (var i = 0; i < objects.Count; i++)
        {
            offsets[i] = pdf.Position;
            pdf.Write(Ascii($"{i + 1} 0 obj\n"));
            pdf.Write(objects[i]);
            pdf.Write(Ascii("\nendobj\n"));
        }

        var xref = pdf.Position;
        var table = new StringBuilder();
        table.Append("xref\n0 ").Append(objects.Count + 1).Append('\n');
        // Each entry is exactly 20 bytes: 10-digit offset, 5-digit generation, type, space, LF.
        table.Append("0000000000 65535 f \n");
        foreach (var offset in offsets)
            table.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        table.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R /Info 4 0 R >>\n");
        table.Append("startxref\n").Append(xref).Append("\n%%EOF\n");
        pdf.Write(Ascii(table.ToString()));

        pdf.Position = 0;
        pdf.CopyTo(output);
    }

    private static byte[] PageContent(IReadOnlyList<string> lines, double left, double top)
    {
        using var content = new MemoryStream();
        content.Write(Ascii($"BT\n/F1 {Num(FontSize)} Tf\n{Num(Leading)} TL\n{Num(left)} {Num(top)} Td\n"));
        for (var i = 0; i < lines.Count; i++)
        {
            if (i > 0)
                content.Write(Ascii("T*\n"));
            content.WriteByte((byte)'(');
            foreach (var b in StrictCp1252.GetBytes(lines[i]))
            {
                if (b is (byte)'(' or (byte)')' or (byte)'\\')
                {
                    content.WriteByte((byte)'\\');
                    content.WriteByte(b);
                }
                else if (b < 32 || b > 126)
                {
                    content.Write(Ascii("\\" + Convert.ToString(b, 8).PadLeft(3, '0')));
                }
                else
                {
                    content.WriteByte(b);
                }
            }
            content.Write(Ascii(") Tj\n"));
        }

        content.Write(Ascii("ET"));
        return content.ToArray();
    }

    /// <summary>Greedy wrap at spaces; a word longer than a line is cut.</summary>
    private static IEnumerable<string> Wrap(string line, int maxChars)
    {
        var rest = line;
        while (rest.Length > maxChars)
        {
            var cut = rest.LastIndexOf(' ', maxChars);
            if (cut <= 0)
                cut = maxChars;
            yield return rest[..cut].TrimEnd(' ');
            rest = rest[cut..].TrimStart(' ');
        }

        yield return rest;
    }

    /// <summary>Keeps what cp1252 can encode, transliterates the rest (see the file comment).</summary>
    private static string ToWinAnsi(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var rune in text.Normalize(NormalizationForm.FormC).EnumerateRunes())
        {
            var s = rune.ToString();
            if (rune.Value == '\t')
            {
                sb.Append("    ");
            }
            else if (rune.Value is '\u00AD' || rune.Value < 0x20)
            {
                // Soft hyphens and control characters are not drawn.
            }
            else if (rune.Value is '\u2011' or '\u2010')
            {
                sb.Append('-');
            }
            else if (rune.Value is 'đ' or 'Đ')
            {
                sb.Append(rune.Value == 'đ' ? 'd' : 'D');
            }
            else if (Encodable(s))
            {
                sb.Append(s);
            }
            else
            {
                var bases = s.Normalize(NormalizationForm.FormD)
                    .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    .Select(c => c.ToString())
                    .ToList();
                sb.Append(bases.Count > 0 && bases.All(b => Encodable(b)) ? string.Concat(bases) : "?");
            }
        }

        return sb.ToString();
    }

    // cp1252 that writes nothing (no '?', no best-fit guess) for a character it cannot map.
    private static readonly Encoding StrictCp1252 = CodePagesEncodingProvider.Instance.GetEncoding(
        1252, new EncoderReplacementFallback(string.Empty), DecoderFallback.ReplacementFallback)!;

    private static bool Encodable(string s) => s.Length == 1 && StrictCp1252.GetByteCount(s) == 1;

    private static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

    private static string Num(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
