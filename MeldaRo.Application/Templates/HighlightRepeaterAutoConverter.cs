using System.Text.Json;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Application.Templates;

/// <summary>
/// Convert template `.docx` → `.dotx` 단계에서 사용자가 강조 (배경색) 으로 표시한 표
/// 셀을 자동으로 반복 필드 (repeater) 로 인식하고 마커까지 자동 삽입합니다.
/// 검출은 문서 파서가 맡고, 검출된 표마다 마커를 삽입한 뒤 반복 필드 컬럼 정의를 반환합니다.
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
                // 단일 표 재작성 실패 — 다른 표는 진행. 이 표만 반복 필드로 인식 안 됨.
                if (File.Exists(tempPath))
                {
                    try { File.Delete(tempPath); } catch { /* swallow 잘못된 tmp */ }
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
