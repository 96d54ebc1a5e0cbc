using System.Text.Json;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Templates;

/// <summary>
/// When a template `.docx` is converted to `.dotx`, recognises the table cells the user marked
/// with a highlight (background colour) as repeater fields and inserts their markers.
/// The document parser does the detection; after inserting the markers of each detected table,
/// the repeater column definitions are returned.
/// </summary>
public static class HighlightRepeaterAutoConverter
{
    /// <summary>
    /// Serialization uses camelCase names and omits null properties.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions SchemaJsonOpts = new() { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    public static async Task<IReadOnlyList<PendingRepeaterField>> DetectAndRewriteAsync(
        string docxPath,
        IDocxParserService docxParser,
        IMarkerRewriter rewriter,
        ISet<string> takenKeys,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<DetectedRepeaterTable> detected;

        await using (var detectStream = new FileStream(docxPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // Detection reads the file once before any rewrite. The parser receives takenKeys to
            // steer clear of root keys that are already in use.
            detected = docxParser.DetectRepeaterTables(detectStream, takenKeys);
        }

        if (detected.Count == 0)
            return Array.Empty<PendingRepeaterField>();

        var pending = new List<PendingRepeaterField>(detected.Count);

        foreach (var table in detected)
        {
            // Every table rewrites the file produced by the previous one, so detection indexes
            // must stay valid across rewrites, and markers accumulate in docxPath in detection
            // order.
            var tempPath = docxPath + ".rtmp";
            try
            {
                await using (var inStream = new FileStream(docxPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                await using (var outStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var columnMap = table.Columns
                        .Select(c => (c.CellIndex, c.Key))
                        .ToList();
                    rewriter.InsertDottedMarkers(inStream, outStream, table.TableIndex, table.DataRowIndex, table.RootKey, columnMap);
                }

                // The output goes to a temp file and is then moved over the source, so a failed
                // rewrite leaves the previous version of docxPath intact.
                File.Move(tempPath, docxPath, overwrite: true);

                pending.Add(new PendingRepeaterField(
                    table.RootKey,
                    BuildRepeaterColumnsJson(table.Columns)));
            }
            catch
            {
                // One table failed to rewrite: the other tables go on; only this one is not a repeater.
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { /* swallow: a stale tmp file */ }
                }
            }
        }

        return pending;
    }

    static string BuildRepeaterColumnsJson(IReadOnlyList<DetectedRepeaterColumn> columns)
    {
        var cols = columns
            .Select((c, i) => new RepeaterColumn(c.Key, c.Label, "Text", false, i))
            .ToList();
        return System.Text.Json.JsonSerializer.Serialize(cols, SchemaJsonOpts);
    }
}
