/*
 * Finds tables in a .docx that the parser reports as repeaters and rewrites each one in place on
 * disk with dotted markers. It returns one pending field per rewritten table, holding the root key
 * and the column schema as JSON. The caller later stores each pending field with
 * AddRepeaterFieldAsync and saves. Detection runs once on a read-only stream. Each table is then
 * rewritten by copying the file through the rewriter into a temp file and moving that file back
 * over the original, so later tables are applied on top of earlier ones. A table whose rewrite
 * throws gets no pending field and is otherwise skipped.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Enums;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Templates;

public static class TableRepeaterConverter
{
    /// <summary>
    /// Serializes in camelCase and leaves out null members; reading also accepts other casings.
    /// </summary>
    private static readonly JsonSerializerOptions SchemaJsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static async Task<IReadOnlyList<PendingRepeaterField>> DetectAndRewriteAsync(
        string docxPath,
        IDocxParserService docxParser,
        IMarkerRewriter rewriter,
        ISet<string> takenKeys,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<DetectedRepeaterTable> detected;
        // This stream is closed before any rewrite begins, because the same path is later replaced
        // by File.Move.
        await using (var stream = new FileStream(docxPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            detected = docxParser.DetectRepeaterTables(stream, takenKeys);
        }

        // When no tables are detected, the file is left untouched.
        if (detected.Count == 0) return Array.Empty<PendingRepeaterField>();

        var pending = new List<PendingRepeaterField>(detected.Count);

        foreach (var table in detected)
        {
            // The same temp path is reused for each table, because the previous one has by then
            // been moved away or deleted.
            var tempPath = docxPath + ".rtmp";
            try
            {
                // The file is reopened for every table, so each pass reads the result of the
                // previous one while using the indices from the single detection pass.
                await using (var inStream  = new FileStream(docxPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                await using (var outStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var columnMarkers = table.Columns
                        .Select(c => (c.CellIndex, c.Key))
                        .ToList();

                    rewriter.InsertDottedMarkers(
                        inStream, outStream,
                        table.TableIndex, table.DataRowIndex,
                        table.RootKey, columnMarkers);
                }

                // Both streams are disposed when the using block ends, so the move can replace the
                // original file.
                File.Move(tempPath, docxPath, overwrite: true);

                var columnsJson = BuildRepeaterColumnsJson(table.Columns);
                // A table is added only after its rewrite and move have succeeded.
                pending.Add(new PendingRepeaterField(table.RootKey, columnsJson));
            }
            catch
            {
                // On failure the file keeps the rewrites of the earlier tables, and the temp file
                // is removed if possible; errors from the delete itself are ignored.
                if (File.Exists(tempPath))
                {
                    try
                    {
                        File.Delete(tempPath);
                    }
                    catch
                    {
                    }
                }
            }
        }

        return pending;
    }

    private static string BuildRepeaterColumnsJson(IReadOnlyList<DetectedRepeaterColumn> columns)
    {
        // Every detected column becomes an optional Text column in detected order, so columns
        // [Name, Qty] get SortOrder 0 and 1.
        var schema = columns.Select((c, i) => new RepeaterColumn(
            Key:       c.Key,
            Label:     c.Label,
            Type:      "Text",
            Required:  false,
            SortOrder: i)).ToList();

        // Goes through the public overload so both paths share the same serializer options.
        return BuildRepeaterColumnsJson(schema);
    }

    /// <summary>
    /// The RepeaterColumnsJson of a repeater field: camelCase, null members left out.
    /// </summary>
    public static string BuildRepeaterColumnsJson(IReadOnlyList<RepeaterColumn> schema)
        => JsonSerializer.Serialize(schema, SchemaJsonOpts);

    /// <summary>
    /// Adds the Repeater field of a rewritten table and its link to the file; saving is the
    /// caller's.
    /// </summary>
    public static async Task<TemplateField> AddRepeaterFieldAsync(
        IUnitOfWork unitOfWork, TemplateFile file, PendingRepeaterField pending, string? groupName, int sortOrder,
        CancellationToken cancellationToken)
    {
        // The label falls back to the raw root key when HumanizeKey returns null.
        var field = new TemplateField
        {
            TemplatePackageId = file.TemplatePackageId,
            FieldKey = pending.RootKey,
            DefaultLabel = RepeaterSchemaReconciler.HumanizeKey(pending.RootKey) ?? pending.RootKey,
            FieldType = FieldType.Repeater,
            IsRepeatable = true,
            RepeaterColumnsJson = pending.RepeaterColumnsJson,
            GroupName = groupName,
            SortOrder = sortOrder
        };
        await unitOfWork.Templates.AddFieldAsync(field, cancellationToken);
        // The link row references field.Id, so it is added after the field.
        await unitOfWork.Templates.AddFileFieldAsync(
            new TemplateFileField { TemplateFileId = file.Id, TemplateFieldId = field.Id }, cancellationToken);
        return field;
    }
}

/// <summary>
/// Carries a rewritten table from detection to persistence.
/// </summary>
public record PendingRepeaterField(string RootKey, string RepeaterColumnsJson);
