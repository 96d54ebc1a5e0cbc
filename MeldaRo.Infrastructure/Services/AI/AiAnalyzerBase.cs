/*
 * Shared base for AI document analyzers that builds prompts around a document's text and turns a
 * model's free-text reply into suggestion lists. BuildFieldPrompt pairs with ParseFieldResponse
 * through FieldRaw, whose JSON names match the keys that prompt requests, and BuildNormalizePrompt
 * pairs with ParseNormalizeResponse through NormalizeRaw. Each parser cuts out the bracketed
 * array, deserializes it, drops entries lacking their key fields and reshapes identifiers with
 * ToSnakeCase or ToCamelCase. Parse problems are logged under the concrete subclass name and give
 * an empty list instead of an exception.
 */
using MeldaRo.Domain.Interfaces.Services;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MeldaRo.Infrastructure.Services.AI;

public abstract class AiAnalyzerBase
{
    /// <summary>
    /// Used only for parse warnings, which log GetType().Name so entries show which subclass
    /// produced the reply.
    /// </summary>
    protected readonly ILogger Logger;

    protected AiAnalyzerBase(ILogger logger)
    {
        Logger = logger;
    }

    /// <summary>
    /// The document text is inserted raw between the dashed delimiters, and doubled braces keep the
    /// JSON example literal inside the interpolated string. The keys it asks for (fieldKey, label,
    /// fieldType, isRequired) are the ones FieldRaw binds.
    /// </summary>
    protected static string BuildFieldPrompt(string documentText) =>
        $@"You are a document template analyzer. Analyze the following document text and identify all form fields that should be filled in by a user.

For each field you identify, provide:
- fieldKey: a unique snake_case identifier (e.g., ""employee_name"", ""start_date"")
- label: a human-readable Vietnamese or English label (e.g., ""Họ và tên"", ""Ngày bắt đầu"")
- fieldType: one of exactly: Text, Textarea, Number, Date, Select, Boolean, Currency, Repeater
- isRequired: true or false

Rules:
- Use Date for dates, Number for integers, Currency for monetary values, Boolean for yes/no, Textarea for long text
- Use Repeater only for fields that repeat multiple times (like table rows)
- Generate unique fieldKeys in snake_case
- Return ONLY a valid JSON array, no markdown, no explanation

Example: [{{""fieldKey"":""ho_ten"",""label"":""Họ và tên"",""fieldType"":""Text"",""isRequired"":true}}]

Document text:
---
{documentText}
---

JSON array:";

    /// <summary>
    /// Asks for originalText, fieldCode, label, fieldType and context per placeholder, the keys
    /// NormalizeRaw binds, with lowercase type names that ParseNormalizeResponse also uses as its
    /// default.
    /// </summary>
    protected static string BuildNormalizePrompt(string documentText) =>
        $@"Bạn là công cụ phân tích template tài liệu hành chính Việt Nam.

Nhiệm vụ: Tìm TẤT CẢ các vị trí cần điền dữ liệu trong văn bản dưới đây.

Các dạng placeholder phổ biến cần phát hiện:
- Ngoặc nhọn: {{HoTen}}, {{ten_cong_ty}}
- Ngoặc vuông: [Họ và tên], [Địa chỉ]
- Ngoặc nhọn kép: <<FIELD>>, <<Tên>>
- Gạch chân liên tiếp (3+ ký tự): ____________
- Dấu chấm liên tiếp (3+ ký tự): ...............
- Dấu ba chấm: …
- Pattern ngày tháng: ""ngày ... tháng ... năm ..."", ""ngày__tháng__năm__""
- Chỗ trống sau dấu hai chấm: ""Họ và tên: "" (phần để trống)

Với mỗi placeholder tìm được, trả về:
- ""originalText"": chính xác đoạn ký tự cần thay thế trong văn bản (ngắn nhất có thể, không thêm ký tự thừa)
- ""fieldCode"": tên biến camelCase không dấu, viết tắt rõ nghĩa (ví dụ: hoTen, ngaySinh, tenCongTy)
- ""label"": nhãn tiếng Việt đầy đủ có dấu (ví dụ: ""Họ và tên"", ""Ngày sinh"")
- ""fieldType"": một trong: ""text"", ""date"", ""number"", ""checkbox"", ""email"", ""phone"", ""textarea"", ""select""
- ""context"": 5-10 từ xung quanh vị trí placeholder để nhận biết ngữ cảnh

Quy tắc bắt buộc:
- Nếu cùng 1 trường xuất hiện nhiều lần, chỉ liệt kê 1 lần với fieldCode duy nhất
- originalText phải là chuỗi tồn tại CHÍNH XÁC trong văn bản đầu vào
- Không bịa đặt field không có trong văn bản
- Trả về JSON array thuần túy, không có markdown, không có giải thích

Văn bản cần phân tích:
---
{documentText}
---
";

    protected List<AiFieldSuggestion> ParseFieldResponse(string text)
    {
        try
        {
            // Greedy match from the first '[' to the last ']', so prose or markdown fences around
            // the array are skipped. Any bracket after the array is swept into the span,
            // deserialization then throws and the catch returns an empty list.
            var match = Regex.Match(text, @"\[[\s\S]*\]");
            if (!match.Success)
            {
                Logger.LogWarning("{Analyzer} field response: no JSON array found", GetType().Name);
                return new List<AiFieldSuggestion>();
            }
            var json = match.Value;
            var rawFields = System.Text.Json.JsonSerializer.Deserialize<List<FieldRaw>>(json,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new List<FieldRaw>();
            // The key filter runs before conversion, so a key with no ASCII letters or digits
            // still passes and comes out of ToSnakeCase as "". A missing isRequired binds as
            // false, and a missing label falls back to the raw key.
            return rawFields
                .Where(f => !string.IsNullOrEmpty(f.FieldKey))
                .Select(f => new AiFieldSuggestion(
                    ToSnakeCase(f.FieldKey),
                    f.Label ?? f.FieldKey,
                    f.FieldType ?? "Text",
                    f.IsRequired
                ))
                .ToList();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to parse {Analyzer} field response", GetType().Name);
            return new List<AiFieldSuggestion>();
        }
    }

    protected List<AiNormalizeSuggestion> ParseNormalizeResponse(string text)
    {
        try
        {
            var match = Regex.Match(text, @"\[[\s\S]*\]");
            if (!match.Success)
            {
                Logger.LogWarning("{Analyzer} normalize response: no JSON array found", GetType().Name);
                return new List<AiNormalizeSuggestion>();
            }
            var json = match.Value;
            var rawFields = System.Text.Json.JsonSerializer.Deserialize<List<NormalizeRaw>>(json,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? new List<NormalizeRaw>();
            // Both originalText and fieldCode must have non-whitespace content. originalText is
            // kept unchanged so it can still be located in the source text.
            return rawFields
                .Where(f => !string.IsNullOrWhiteSpace(f.OriginalText) && !string.IsNullOrWhiteSpace(f.FieldCode))
                .Select(f => new AiNormalizeSuggestion(
                    f.OriginalText,
                    ToCamelCase(f.FieldCode),
                    f.Label ?? f.FieldCode ?? string.Empty,
                    f.FieldType ?? "text",
                    f.Context
                ))
                .ToList();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to parse {Analyzer} normalize response", GetType().Name);
            return new List<AiNormalizeSuggestion>();
        }
    }

    /// <summary>
    /// Keeps only ASCII letters, digits, '_' and whitespace, then splits on spaces alone. Example:
    /// "Employee Name!" gives "employee_name", while "Họ tên" loses its accented letters and gives
    /// "h_tn".
    /// </summary>
    protected static string ToSnakeCase(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;
        var words = Regex.Replace(input, @"[^a-zA-Z0-9_\s]", "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join("_", words.Select(w => w.ToLowerInvariant()));
    }

    protected static string ToCamelCase(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;

        // FormD splits accented letters into a base letter plus combining marks, and the loop
        // below drops those marks. Example: "Ngày sinh" becomes "Ngay sinh", which ends as
        // "ngaySinh". Letters with no decomposition, such as "Đ", survive this step and are then
        // removed by the alphanumeric filter, so "Địa chỉ" gives "iaChi".
        var normalized = input.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(ch);
            if (category != UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        }
        var cleaned = sb.ToString();

        // Splits on runs of whitespace, '_' or '-' and before an upper-case letter that follows a
        // lower-case letter or digit, then drops every non-alphanumeric character from each word.
        // Example: "ten_cong-ty" and "tenCongTy" both give ["ten", "cong", "ty"] (cased as written).
        var words = Regex.Split(cleaned, @"[\s_\-]+|(?<=[a-z0-9])(?=[A-Z])")
            .Select(w => Regex.Replace(w, @"[^a-zA-Z0-9]", ""))
            .Where(w => !string.IsNullOrEmpty(w))
            .ToList();

        // When nothing alphanumeric remains, the original input is returned unchanged rather than
        // an empty code.
        if (words.Count == 0) return input;

        var result = new StringBuilder();
        // The first word is fully lowercased, and later words get an uppercase first letter with
        // the rest lowercased. Example: "HO TEN" becomes "hoTen", and an already camelCase
        // "tenCongTy" stays "tenCongTy".
        result.Append(words[0].ToLowerInvariant());
        for (var i = 1; i < words.Count; i++)
        {
            result.Append(char.ToUpperInvariant(words[i][0]));
            if (words[i].Length > 1)
                result.Append(words[i][1..].ToLowerInvariant());
        }

        return result.ToString();
    }

    /// <summary>
    /// Positional record bound by System.Text.Json through its constructor. The explicit names plus
    /// the case-insensitive option let replies that vary the key casing still bind.
    /// </summary>
    protected record FieldRaw(
        [property: System.Text.Json.Serialization.JsonPropertyName("fieldKey")] string? FieldKey,
        [property: System.Text.Json.Serialization.JsonPropertyName("label")] string? Label,
        [property: System.Text.Json.Serialization.JsonPropertyName("fieldType")] string? FieldType,
        [property: System.Text.Json.Serialization.JsonPropertyName("isRequired")] bool IsRequired
    );

    /// <summary>
    /// All members are nullable because model replies may omit any key. ParseNormalizeResponse
    /// filters on OriginalText and FieldCode and fills the rest with defaults, though Context is
    /// passed on as is and may be null.
    /// </summary>
    protected record NormalizeRaw(
        [property: System.Text.Json.Serialization.JsonPropertyName("originalText")] string? OriginalText,
        [property: System.Text.Json.Serialization.JsonPropertyName("fieldCode")] string? FieldCode,
        [property: System.Text.Json.Serialization.JsonPropertyName("label")] string? Label,
        [property: System.Text.Json.Serialization.JsonPropertyName("fieldType")] string? FieldType,
        [property: System.Text.Json.Serialization.JsonPropertyName("context")] string? Context
    );
}
