/*
 * Sends document text to the Gemini generateContent endpoint and turns the model's reply into
 * form-field or placeholder suggestions. Each public call builds a prompt, wraps it in a
 * low-temperature body, posts it with the key in a header and, on success, passes the raw reply to
 * a parser. A non-success status is logged and thrown, while an unparseable success reply is
 * logged and becomes an empty list. The parsers read the first candidate's text, cut out the JSON
 * array, deserialize it into private records and normalize the keys.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using MeldaRo.Domain.Enums;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Infrastructure.Services.AI;

public class GeminiAiAnalyzer : IAiAnalyzerService
{
    public AiProvider Provider => AiProvider.Gemini;
    // Relative to the client's BaseAddress, set from Ai:Gemini:BaseUrl.
    private const string EndpointTemplate = "v1beta/models/{0}:generateContent";

    /// <summary>
    /// Only the request messages are built per call, so nothing request-specific is stored on the
    /// shared client.
    /// </summary>
    private readonly HttpClient _http;
    private readonly ILogger<GeminiAiAnalyzer> _logger;

    public GeminiAiAnalyzer(HttpClient http, ILogger<GeminiAiAnalyzer> logger)
    {
        _http = http;
        _logger = logger;
    }

    /// <summary>
    /// modelId replaces {0} in the template, so a model id "m" gives the relative path
    /// "v1beta/models/m:generateContent". The reply is capped at 4096 output tokens.
    /// </summary>
    public async Task<List<AiFieldSuggestion>> SuggestFieldsAsync(string text, string apiKey, string modelId, CancellationToken ct = default)
    {
        var prompt = BuildPrompt(text);
        var endpoint = string.Format(EndpointTemplate, modelId);
        var body = BuildBody(prompt, maxOutputTokens: 4096);
        using var request = BuildRequest(endpoint, apiKey, body);
        // Cancellation and transport errors propagate to the caller here, unlike in
        // TestConnectionAsync.
        using var response = await _http.SendAsync(request, ct);
        var raw = await response.Content.ReadAsStringAsync(ct);

        // On failure, only the status code and model are logged, and the exception carries the
        // numeric status but not the reply body.
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Gemini SuggestFields error {Status} model {Model}", response.StatusCode, modelId);
            throw new InvalidOperationException($"Gemini API error ({(int)response.StatusCode})");
        }
        return ParseFieldResponse(raw);
    }

    /// <summary>
    /// This follows the same flow as SuggestFieldsAsync but uses the placeholder prompt and a
    /// larger 8192-token cap, which allows a longer reply listing each placeholder with its exact
    /// text and context.
    /// </summary>
    public async Task<List<AiNormalizeSuggestion>> DetectPlaceholdersAsync(string text, string apiKey, string modelId, CancellationToken ct = default)
    {
        var prompt = BuildNormalizePrompt(text);
        var endpoint = string.Format(EndpointTemplate, modelId);
        var body = BuildBody(prompt, maxOutputTokens: 8192);
        using var request = BuildRequest(endpoint, apiKey, body);
        using var response = await _http.SendAsync(request, ct);
        var raw = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Gemini DetectPlaceholders error {Status} model {Model}", response.StatusCode, modelId);
            throw new InvalidOperationException($"Gemini API error ({(int)response.StatusCode})");
        }
        return ParseNormalizeResponse(raw);
    }

    /// <summary>
    /// Any exception, including cancellation, is caught and returned as a failed result with the
    /// exception message. A non-success status gives a message such as "HTTP 401", and the reply
    /// body is never read.
    /// </summary>
    public async Task<AiTestResult> TestConnectionAsync(string apiKey, string modelId, CancellationToken ct = default)
    {
        try
        {
            var endpoint = string.Format(EndpointTemplate, modelId);
            var body = BuildBody("Reply with OK", maxOutputTokens: 16);
            using var request = BuildRequest(endpoint, apiKey, body);
            using var response = await _http.SendAsync(request, ct);
            return response.IsSuccessStatusCode ? new AiTestResult(true) : new AiTestResult(false, $"HTTP {(int)response.StatusCode}");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Gemini TestConnection failed model {Model}", modelId);
            return new AiTestResult(false, ex.Message);
        }
    }

    /// <summary>
    /// The anonymous object serializes with its property names as written, giving
    /// contents[0].parts[0].text and generationConfig with temperature 0.1. The maxOutputTokens key
    /// comes from the parameter name, so renaming the parameter changes the JSON sent.
    /// </summary>
    private static object BuildBody(string prompt, int maxOutputTokens) => new
    {
        contents = new[] { new { parts = new[] { new { text = prompt } } } },
        generationConfig = new { temperature = 0.1, maxOutputTokens }
    };

    /// <summary>
    /// The key travels in the x-goog-api-key header. The caller owns the returned message and
    /// disposes it with using.
    /// </summary>
    private static HttpRequestMessage BuildRequest(string endpoint, string apiKey, object body)
    {
        var json = JsonSerializer.Serialize(body);
        return new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
            Headers = { { "x-goog-api-key", apiKey } }
        };
    }

    private List<AiFieldSuggestion> ParseFieldResponse(string raw)
    {
        try
        {
            var text = ExtractGeminiText(raw);
            // The greedy pattern spans from the first "[" to the last "]" across newlines, so
            // "```json\n[{...}]\n```" yields "[{...}]". Stray brackets in surrounding prose would
            // widen the match, and the resulting deserialization error is caught below.
            var jsonMatch = Regex.Match(text, @"\[[\s\S]*\]");
            if (!jsonMatch.Success) { _logger.LogWarning("Gemini field response: no JSON array found"); return new(); }
            var json = jsonMatch.Value;

            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // A JSON type mismatch in any single item, such as isRequired given as null or "true",
            // throws here, so the whole list comes back empty.
            var items = JsonSerializer.Deserialize<List<FieldRaw>>(json, options) ?? new();
            // Items without fieldKey are dropped, label falls back to the key, and type falls back
            // to "Text". Duplicate keys are kept.
            return items.Where(i => !string.IsNullOrEmpty(i.FieldKey))
                .Select(i => new AiFieldSuggestion(ToSnakeCase(i.FieldKey), i.Label ?? i.FieldKey, i.FieldType ?? "Text", i.IsRequired))
                .ToList();
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to parse Gemini field response"); return new(); }
    }

    private List<AiNormalizeSuggestion> ParseNormalizeResponse(string raw)
    {
        try
        {
            var text = ExtractGeminiText(raw);
            var jsonMatch = Regex.Match(text, @"\[[\s\S]*\]");
            if (!jsonMatch.Success) { _logger.LogWarning("Gemini normalize response: no JSON array found"); return new(); }
            var json = jsonMatch.Value;

            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var items = JsonSerializer.Deserialize<List<NormalizeRaw>>(json, options) ?? new();
            // Both originalText and fieldCode must be non-blank. fieldCode is camelCased, label
            // falls back to the raw code, and type defaults to lowercase "text" to match the
            // prompt's vocabulary. Context may stay null.
            return items.Where(i => !string.IsNullOrWhiteSpace(i.OriginalText) && !string.IsNullOrWhiteSpace(i.FieldCode))
                .Select(i => new AiNormalizeSuggestion(i.OriginalText, ToCamelCase(i.FieldCode), i.Label ?? i.FieldCode ?? string.Empty, i.FieldType ?? "text", i.Context))
                .ToList();
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to parse Gemini normalize response"); return new(); }
    }

    /// <summary>
    /// Only the first candidate's first part is read. A reply that is not JSON, or lacks
    /// candidates, content, parts or text, throws, and the parsers' catch turns that into an empty
    /// list.
    /// </summary>
    private static string ExtractGeminiText(string raw)
    {
        using var doc = JsonDocument.Parse(raw);
        return doc.RootElement.GetProperty("candidates")[0].GetProperty("content").GetProperty("parts")[0].GetProperty("text").GetString() ?? string.Empty;
    }

    /// <summary>
    /// The PascalCase type names requested here are the ones ParseFieldResponse defaults to. The
    /// document text is inserted raw between "---" lines, and the trailing "JSON array:" leads the
    /// reply.
    /// </summary>
    private static string BuildPrompt(string documentText) => @"You are a document template analyzer. Analyze the following document text and identify all form fields that should be filled in by a user.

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

Example: [{""fieldKey"":""ho_ten"",""label"":""Họ và tên"",""fieldType"":""Text"",""isRequired"":true}]

Document text:
---
" + documentText + "\n---\n\nJSON array:";

    /// <summary>
    /// This prompt asks for the keys originalText, fieldCode, label, fieldType and context that
    /// NormalizeRaw maps. It requires each field to be listed once and each originalText to occur
    /// exactly in the input.
    /// </summary>
    private static string BuildNormalizePrompt(string documentText) => @"Bạn là công cụ phân tích template tài liệu hành chính Việt Nam.

Nhiệm vụ: Tìm TẤT CẢ các vị trí cần điền dữ liệu trong văn bản dưới đây.

Các dạng placeholder phổ biến cần phát hiện:
- Ngoặc nhọn: {HoTen}, {ten_cong_ty}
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
" + documentText + "\n---\n";

    private static string ToSnakeCase(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;
        // Every character that is not an ASCII letter, digit, underscore or whitespace is removed,
        // the rest is split on spaces only, and the words are lowercased. For example, "Start
        // Date" gives "start_date", "startDate" gives "startdate", and accented letters vanish, so
        // "Ngày Sinh" gives "ngy_sinh".
        var words = Regex.Replace(input, @"[^a-zA-Z0-9_\s]", "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join("_", words.Select(w => w.ToLowerInvariant()));
    }

    private static string ToCamelCase(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;
        // FormD splits accented letters into a base letter plus combining marks, and dropping the
        // marks keeps the base, so "ngàySinh" gives "ngaySinh". "đ" has no decomposition and is
        // removed later by the ASCII filter.
        var normalized = input.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }

        // The text splits on runs of whitespace, underscores or hyphens and at
        // lowercase-or-digit-to-uppercase boundaries, so "ten_cong_ty" gives ten, cong, ty and
        // "HoTen" gives Ho, Ten. An all-caps word like "HOTEN" stays whole.
        var words = Regex.Split(sb.ToString(), @"[\s_\-]+|(?<=[a-z0-9])(?=[A-Z])")
            .Select(w => Regex.Replace(w, @"[^a-zA-Z0-9]", ""))
            .Where(w => !string.IsNullOrEmpty(w))
            .ToList();
        // When nothing survives the filtering, the original input is returned unchanged, accents
        // included.
        if (words.Count == 0) return input;

        var result = new StringBuilder();
        result.Append(words[0].ToLowerInvariant());
        for (int i = 1; i < words.Count; i++)
        {
            // Each later word is capitalized and the rest of the word lowercased, which flattens
            // acronyms, so "ma_CCCD" gives "maCccd".
            result.Append(char.ToUpperInvariant(words[i][0]));
            if (words[i].Length > 1)
                result.Append(words[i][1..].ToLowerInvariant());
        }
        return result.ToString();
    }

    /// <summary>
    /// The string properties can deserialize as null despite their declarations, hence the ??
    /// fallbacks in the parser. IsRequired defaults to false when the key is absent.
    /// </summary>
    private record FieldRaw([property: JsonPropertyName("fieldKey")] string FieldKey,
        [property: JsonPropertyName("label")] string Label,
        [property: JsonPropertyName("fieldType")] string FieldType,
        [property: JsonPropertyName("isRequired")] bool IsRequired);

    /// <summary>
    /// Every property must be a JSON string or null. A number in context, for instance, fails the
    /// whole batch.
    /// </summary>
    private record NormalizeRaw(
        [property: JsonPropertyName("originalText")] string OriginalText,
        [property: JsonPropertyName("fieldCode")] string FieldCode,
        [property: JsonPropertyName("label")] string Label,
        [property: JsonPropertyName("fieldType")] string FieldType,
        [property: JsonPropertyName("context")] string Context);
}
