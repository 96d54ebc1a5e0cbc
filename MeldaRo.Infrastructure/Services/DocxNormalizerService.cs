/*
 * Rewrites placeholder text in a Word document and reports which replacements took effect. The
 * input is copied into memory and opened for editing, and paragraphs are gathered from the body,
 * headers and footers. A paragraph is edited only when some mapping's text loosely appears in it.
 * Its runs are then merged into the first run, and each matching OldRaw is replaced with
 * "{NewKey}". The saved bytes are returned with a report in the same order as the input mappings,
 * where Applied is set once a mapping is substituted anywhere.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Extensions.Logging;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Infrastructure.Services;

public class DocxNormalizerService : IDocxNormalizerService
{
    private readonly ILogger<DocxNormalizerService> _logger;

    public DocxNormalizerService(ILogger<DocxNormalizerService> logger)
    {
        _logger = logger;
    }

    public Task<(byte[] bytes, List<(string OldRaw, string NewKey, bool Applied)> report)> CoalesceAndReplaceAsync(
        Stream docxStream,
        IReadOnlyList<(string OldRaw, string NewKey)> mappings)
    {
        // Initialize tracking results
        var results = mappings.Select(m => (m.OldRaw, m.NewKey, Applied: false)).ToList();
        
        // Longer originals are tried first, so that "Client Name" becomes its key before a shorter
        // mapping "Name" could replace part of it.
        var sortedMappings = mappings.OrderByDescending(m => m.OldRaw.Length).ToList();

        // Copy stream to modify
        using var memoryStream = new MemoryStream();
        // The package is opened for editing over this in-memory copy, so the caller's stream is
        // only read, and the position is reset so the package is read from its start.
        docxStream.CopyTo(memoryStream);
        memoryStream.Position = 0;

        using (var doc = WordprocessingDocument.Open(memoryStream, true))
        {
            var mainPart = doc.MainDocumentPart!;
            var paragraphs = new List<Paragraph>();

            // Extract paragraphs from body, headers, and footers
            paragraphs.AddRange(mainPart.Document.Body!.Descendants<Paragraph>());

            foreach (var headerPart in mainPart.HeaderParts)
                paragraphs.AddRange(headerPart.Header!.Descendants<Paragraph>());

            foreach (var footerPart in mainPart.FooterParts)
                paragraphs.AddRange(footerPart.Footer!.Descendants<Paragraph>());

            foreach (var para in paragraphs)
            {
                // Descendants also finds runs nested inside other elements, such as hyperlinks,
                // and all of them are merged below.
                var runs = para.Descendants<Run>().ToList();
                if (runs.Count == 0)
                    continue;

                // 1. Get full text and normalize whitespace (trim any leading/trailing tabs or spaces)
                var fullText = string.Concat(runs.Select(r => string.Concat(r.Descendants<Text>().Select(t => t.Text))));
                // Example: " Dear\t  Sir " becomes "Dear Sir". This form only decides whether a
                // paragraph is a candidate, while substitution works on the raw merged text.
                var normalizedFull = Regex.Replace(fullText.Trim(), @"\s+", " ");

                // 2. Check if any mapping overlaps with this paragraph. A blank of underscores
                // compares as empty text, which every paragraph contains, so it matches only as
                // written.
                var activeMappings = sortedMappings.Where(m => NormalizeForComparison(m.OldRaw) is { Length: > 0 } compared
                    ? NormalizeForComparison(normalizedFull).Contains(compared)
                    : fullText.Contains(m.OldRaw, System.StringComparison.Ordinal)).ToList();
                // Paragraphs with no candidate mapping keep their runs and formatting untouched.
                if (activeMappings.Count == 0)
                    continue;

                // 3. Coalesce runs
                CoalesceRunsInParagraph(para, runs);

                // 4. Substitute tokens in the coalesced run
                var mergedRun = para.Descendants<Run>().FirstOrDefault();
                // After coalescing, the first run holds the paragraph's whole text in one Text
                // element.
                if (mergedRun != null)
                {
                    var textEl = mergedRun.Descendants<Text>().FirstOrDefault();
                    if (textEl != null)
                    {
                        string modifiedText = textEl.Text!;
                        foreach (var mapping in activeMappings)
                        {
                            var originalText = mapping.OldRaw;
                            var newKey = mapping.NewKey;

                            // The loose check can admit a paragraph where OldRaw is absent as
                            // written, for example because its spacing differs. Such a mapping is
                            // logged, skipped and left unmarked for this paragraph.
                            if (!modifiedText.Contains(originalText, System.StringComparison.Ordinal))
                            {
                                // The case-insensitive fallback replaces only the first
                                // occurrence: with OldRaw "Name", the text "NAME: NAME" becomes
                                // "{key}: NAME".
                                int idx = modifiedText.IndexOf(originalText, System.StringComparison.OrdinalIgnoreCase);
                                if (idx >= 0)
                                {
                                    modifiedText = modifiedText.Substring(0, idx) + "{" + newKey + "}" + modifiedText.Substring(idx + originalText.Length);
                                }
                                else
                                {
                                    _logger.LogDebug("Mapping '{Original}' not found verbatim in merged text for paragraph", originalText);
                                    continue;
                                }
                            }
                            else
                            {
                                // An exact ordinal match replaces every occurrence in the
                                // paragraph.
                                modifiedText = modifiedText.Replace(originalText, "{" + newKey + "}");
                            }

                            // Mark as found
                            for (int i = 0; i < results.Count; i++)
                            {
                                // The loop stops at the first report entry with this pair, so a
                                // duplicated mapping pair leaves its later entries false.
                                if (results[i].OldRaw == originalText && results[i].NewKey == newKey)
                                {
                                    results[i] = (results[i].OldRaw, results[i].NewKey, true);
                                    break;
                                }
                            }
                        }
                        textEl.Text = modifiedText;
                        // Preserve keeps leading and trailing spaces of the rewritten text from
                        // being collapsed.
                        textEl.Space = SpaceProcessingModeValues.Preserve;
                    }
                }
            }

            doc.Save();
            // The document is saved and the package closed before the bytes are read, or the copy
            // would not hold every edit.
            doc.Dispose();
            // All the work runs synchronously, and the result is wrapped in a completed task.
            return Task.FromResult((memoryStream.ToArray(), results));
        }
    }

    /// <summary>
    /// Concatenates the text of every run in order into a single Text in the first run, then
    /// removes the other runs. Only the first run's formatting survives, and any non-text children
    /// of the removed runs are dropped with them.
    /// </summary>
    private static void CoalesceRunsInParagraph(Paragraph para, List<Run> runs)
    {
        // With zero or one run there is nothing to merge.
        if (runs.Count <= 1)
            return;

        // Build merged text
        var texts = runs.SelectMany(r => r.Descendants<Text>()).Select(t => t.Text!).ToList();
        var combined = string.Concat(texts);

        var firstRun = runs[0];
        
        // Remove all existing Text elements in the first run
        var existingTexts = firstRun.Descendants<Text>().ToList();
        foreach (var t in existingTexts)
            t.Remove();

        var newText = new Text(combined)
        {
            Space = SpaceProcessingModeValues.Preserve
        };
        firstRun.AppendChild(newText);

        // Remove all other runs
        for (int i = 1; i < runs.Count; i++)
        {
            runs[i].Remove();
        }
    }

    /// <summary>
    /// Example: "__Client Name__" becomes "clientname". A key made only of underscores and spaces
    /// yields an empty string, which the caller matches literally instead.
    /// </summary>
    private static string NormalizeForComparison(string key)
    {
        return key.Replace("_", "")
                  .Replace(" ", "")
                  .ToLowerInvariant();
    }
}
