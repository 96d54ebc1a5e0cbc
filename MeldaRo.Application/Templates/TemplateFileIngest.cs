/*
 * Turns a stored template document into saved template fields and per-file field links, and checks
 * upload file names. ReconcileAsync parses the file three times, for markers, highlighted fields
 * and coloured text, and merges the results so that explicit markers take precedence by key. It
 * then upserts TemplateField rows on the package by FieldKey and saves. Next it reloads the
 * package and makes this file's TemplateFileField links match the keys found in the document,
 * removing stale links and adding missing ones before a second save. CountCandidates fills two DTO
 * counts independently of each other.
 */
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Templates;

/// <summary>
/// The steps that upload and replace share: which files are accepted, and what happens once the
/// .docx is stored: its markers, highlights and coloured fields become template fields and file
/// links.
/// </summary>
public static class TemplateFileIngest
{
    /// <summary>
    /// HasAllowedExtension matches these as suffixes, ignoring case, so "Report.DOCX" passes and
    /// "report.docx.bak" does not.
    /// </summary>
    private static readonly string[] AllowedExtensions = [".docx", ".doc", ".rtf"];

    public static bool HasAllowedExtension(string fileName)
    {
        return AllowedExtensions.Any(ext => fileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// fullPath must be the stored copy of `file`, and template must come with its TemplateFields
    /// loaded, since existing keys and the next SortOrder are taken from that collection.
    /// </summary>
    public static async Task ReconcileAsync(
        string fullPath,
        TemplatePackage template,
        TemplateFile file,
        IUnitOfWork unitOfWork,
        IDocxParserService docxParser,
        CancellationToken ct)
    {
        List<DocxMarker> markers;
        // Each parser pass opens its own read stream, so no pass depends on where an earlier one
        // left the position, and each stream is closed before the next is opened.
        await using (var readForMarkers = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
        {
            markers = docxParser.ParseMarkers(readForMarkers);
        }

        List<DocxMarker> highlights;
        await using (var highlightStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
        {
            highlights = docxParser.ParseHighlightedFields(highlightStream);
        }

        List<DocxMarker> coloredFields;
        await using (var coloredStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read))
        {
            coloredFields = docxParser.ParseColoredTextFields(coloredStream);
        }

        // Markers win: a highlighted or coloured field whose key matches a marker, ignoring case,
        // is dropped. Among the rest, the first of each key is kept, and highlights come before
        // coloured fields because of the Concat order. Example: markers {Name}, highlights {name,
        // Date} and coloured {DATE, City} give unified {Date, City}.
        var markerKeys = new HashSet<string>(markers.Select(m => m.FieldKey), StringComparer.OrdinalIgnoreCase);
        var unifiedHighlights = highlights
            .Concat(coloredFields)
            .Where(h => !markerKeys.Contains(h.FieldKey))
            .GroupBy(h => h.FieldKey, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
        // Markers come first, so new marker fields get the lower SortOrder values.
        var allFields = markers.Concat(unifiedHighlights).ToList();

        // The document is rewritten only when at least one highlight or coloured field survived
        // the merge. If the rewrite throws, the exception is discarded and the fields are still
        // stored from the parse above.
        if (unifiedHighlights.Count > 0)
        {
            try { docxParser.RewriteHighlightsToMarkers(fullPath); } catch { }
        }

        // ToDictionary throws if the package already holds two fields whose keys differ only by
        // case.
        var existingFieldsByKey = template.TemplateFields
            .ToDictionary(f => f.FieldKey, StringComparer.OrdinalIgnoreCase);

        // New fields are numbered after the current count. For example, a package with 4 fields
        // gives new fields SortOrder 4, 5 and so on.
        var sortOrder = template.TemplateFields.Count;

        // Reconciliation strategy: keep TemplateField rows stable by FieldKey.
        // Existing keys are just synced (repeatable flow, columns union) instead of being
        // recreated, so their ids stay the same.
        foreach (var m in allFields)
        {
            if (!existingFieldsByKey.TryGetValue(m.FieldKey, out var existing))
            {
                var newField = new Domain.Entities.TemplateField
                {
                    TemplatePackageId = template.Id,
                    FieldKey = m.FieldKey,
                    DefaultLabel = m.DefaultLabel ?? m.FieldKey,
                    FieldType = m.DetectedType ?? default,
                    IsRepeatable = m.IsRepeatable,
                    SortOrder = sortOrder++,
                    RepeaterColumnsJson = m.IsRepeatable && m.RepeaterColumns is { Count: > 0 }
                        ? RepeaterSchemaReconciler.Reconcile(null, m.RepeaterColumns)
                        : null
                };

                await unitOfWork.Templates.AddFieldAsync(newField, ct);
                // Adding the new field to the map sends a later entry with the same key, such as a
                // duplicate marker, to the update branch instead of creating a second row.
                existingFieldsByKey[m.FieldKey] = newField;
            }
            else
            {
                // A field found again in the document is un-archived. Fields not found are left as
                // they are here.
                existing.IsArchived = false;

                // Repeatable flow (table/list markers) always wins: flip the kind and
                // union the column sets; simple markers keep the stable key.
                if (m.IsRepeatable)
                {
                    // A repeatable match turns a simple field into a Repeater, but a simple match
                    // never turns a repeater back.
                    if (!existing.IsRepeatable)
                    {
                        existing.IsRepeatable = true;
                        existing.FieldType = Domain.Enums.FieldType.Repeater;
                    }
                    // Columns are merged with the stored JSON. A missing or empty column list
                    // leaves the stored schema untouched.
                    if (m.RepeaterColumns is { Count: > 0 })
                        existing.RepeaterColumnsJson = RepeaterSchemaReconciler.Reconcile(
                            existing.RepeaterColumnsJson, m.RepeaterColumns);
                }
            }
        }

        // Saved before the reload below, so that the reload sees the fields just added.
        await unitOfWork.SaveChangesAsync(ct);

        // If the package can no longer be loaded, no links are changed.
        var reloaded = await unitOfWork.Templates.GetWithFilesAndFieldsAsync(template.Id, ct);
        if (reloaded is not null)
        {
            var refreshedFile = reloaded.TemplateFiles.FirstOrDefault(f => f.Id == file.Id);
            var fieldByKey = reloaded.TemplateFields
                .ToDictionary(f => f.FieldKey, StringComparer.OrdinalIgnoreCase);
            var targetKeys = new HashSet<string>(allFields.Select(m => m.FieldKey), StringComparer.OrdinalIgnoreCase);

            if (refreshedFile is not null)
            {
                // Drop links of this file whose field key is no longer in the document.
                foreach (var fileField in refreshedFile.FileFields.ToList())
                {
                    // A link whose field did not load has no key and is removed as well.
                    var linkedKey = fileField.TemplateField?.FieldKey;
                    if (linkedKey is null || !targetKeys.Contains(linkedKey))
                    {
                        await unitOfWork.Templates.RemoveFileFieldByFieldAsync(file.Id, fileField.TemplateFieldId, ct);
                    }
                }

                // Fill links missing on this file but backed by a shared template field.
                var existingLinkedIds = refreshedFile.FileFields.Select(ff => ff.TemplateFieldId).ToHashSet();
                // Each key found in the document gets a link for this file when the package has a
                // field with that key and the file does not link it yet.
                foreach (var key in targetKeys)
                {
                    if (fieldByKey.TryGetValue(key, out var field) && !existingLinkedIds.Contains(field.Id))
                    {
                        await unitOfWork.Templates.AddFileFieldAsync(new Domain.Entities.TemplateFileField
                        {
                            TemplateFileId = file.Id,
                            TemplateFieldId = field.Id
                        }, ct);
                    }
                }
                // Persists the link removals and additions; it runs only when the file was found
                // in the reloaded package.
                await unitOfWork.SaveChangesAsync(ct);
            }
        }
    }

    /// <summary>
    /// Fills the candidate and repeatable-table counts of the file's DTO.
    /// </summary>
    public static void CountCandidates(
        TemplateFileDto dto, string fullPath, IDocxParserService docxParser, ITemplatePreviewRenderer previewRenderer)
    {
        // Each count is read inside its own try, so a failure of one leaves that DTO property
        // unchanged and the other count is still attempted.
        try
        {
            using var countStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read);
            dto.CandidatePlaceholderCount = docxParser.ParseCandidates(countStream).Count;
        }
        catch { }

        try
        {
            using var repStream = new FileStream(fullPath, FileMode.Open, FileAccess.Read);
            dto.RepeatableTableCandidateCount = previewRenderer.CountRepeatableTableCandidates(repStream);
        }
        catch { }
    }
}
