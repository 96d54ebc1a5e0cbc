using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Infrastructure.Services;

/// <summary>
/// Write pass — <see cref="IDocxParserService.PromoteCandidates"/> turns accepted
/// candidate spans into real <c>{key}</c> markers by literal-string regex
/// replacement at each candidate's own paragraph and offset in the flattened text.
/// </summary>
public partial class DocxParserService
{
    // ---------------------------------------------------------------
    // Promote accepted candidate spans into real {key} markers.
    // Returns the number of (paragraph, promotion) pairs that changed text.
    // ---------------------------------------------------------------
    public int PromoteCandidates(string path, IReadOnlyList<CandidatePromotion> promotions)
    {
        // An empty promotion list or a missing file returns 0 without opening the document.
        if (promotions.Count == 0 || !File.Exists(path)) return 0;

        // One literal regex per promotion, anchored exactly on the candidate's own text.
        var rules = new List<(Regex Regex, string Replacement, CandidatePromotion Promotion)>(promotions.Count);
        foreach (var p in promotions)
        {
            // The raw text is escaped so dots and brackets in blanks such as "......" match
            // literally.
            var escaped = Regex.Escape(p.RawText);
            rules.Add((new Regex(escaped, RegexOptions.CultureInvariant),
                       "{" + p.NewKey + "}", p));
        }

        int totalHits = 0;
        // Paragraphs are numbered as ParseCandidates numbers them: body, headers, footers.
        int paraIdx = -1;
        using var doc = WordprocessingDocument.Open(path, true);
        var mainPart = doc.MainDocumentPart;
        if (mainPart is null) return 0;
        var parts = new List<OpenXmlElement> { mainPart.Document.Body! };
        foreach (var hp in mainPart.HeaderParts) parts.Add(hp.Header);
        foreach (var fp in mainPart.FooterParts) parts.Add(fp.Footer);

        foreach (var root in parts)
        {
            foreach (var para in root.Descendants<Paragraph>().ToList())
            {
                paraIdx++;
                var runs = para.Elements<Run>().ToList();
                if (runs.Count == 0) continue;

                var flat = string.Concat(runs.SelectMany(r => r.Descendants<Text>()).Select(t => t.Text));
                var updated = flat;
                // Each rule replaces one match from its candidate's offset, last offset first, so
                // the offsets of the spans before it still hold. totalHits counts once per rule.
                foreach (var (regex, replacement, promotion) in rules
                             .Where(r => r.Promotion.ParagraphIndex == paraIdx)
                             .OrderByDescending(r => r.Promotion.StartOffset))
                {
                    var before = updated;
                    updated = regex.Replace(updated, replacement, 1, Math.Min(promotion.StartOffset, updated.Length));
                    if (updated != before) totalHits++;
                }
                if (updated == flat) continue;

                // The rewritten paragraph text goes into the first run; the
                // remaining runs keep their elements but lose their text.
                var target = runs[0];
                foreach (var t in target.Descendants<Text>().ToList())
                    t.Remove();
                target.AppendChild(new Text(updated) { Space = SpaceProcessingModeValues.Preserve });

                for (int i = 1; i < runs.Count; i++)
                {
                    foreach (var t in runs[i].Descendants<Text>())
                        t.Text = string.Empty;
                }
            }
        }

        doc.Save();
        return totalHits;
    }
}
