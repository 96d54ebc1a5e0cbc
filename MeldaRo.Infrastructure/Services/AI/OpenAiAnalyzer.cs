/*
 * Sends document text to an OpenAI-style chat completions endpoint and turns the model's reply
 * into field suggestions or placeholder suggestions. Each public method builds a prompt, passes it
 * through SendAsync with its own token cap, and hands the returned message content to a parser.
 * The parser cuts a JSON array out of the text with a regex, deserializes it into the private
 * record shapes, drops incomplete entries and normalizes the identifiers. The injected HttpClient
 * must already have its BaseAddress. The API key and model come with each call and are sent per
 * request. HTTP errors throw, while parse failures are logged and give empty lists.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using MeldaRo.Domain.Enums;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Infrastructure.Services.AI;

public class OpenAiAnalyzer : IAiAnalyzerService
{
    // Relative to the client's BaseAddress, set from Ai:OpenAI:BaseUrl.
    private const string Endpoint = "v1/chat/completions";

    private readonly HttpClient _http;
    private readonly ILogger<OpenAiAnalyzer> _logger;

    public AiProvider Provider => AiProvider.OpenAI;

    public OpenAiAnalyzer(HttpClient http, ILogger<OpenAiAnalyzer> logger)
    {
        _http = http;
        _logger = logger;
    }

    public async Task<List<AiFieldSuggestion>> SuggestFieldsAsync(
        string text, string apiKey, string modelId, CancellationToken ct = default)
    {
        var prompt = BuildPrompt(text);
        // Field suggestions are capped at 4096 completion tokens, and a reply cut off at the cap
        // can lose its closing bracket, so the parser finds no array.
        var response = await SendAsync(prompt, apiKey, modelId, 4096, ct);
        return ParseFieldResponse(response);
    }

    public async Task<List<AiNormalizeSuggestion>> DetectPlaceholdersAsync(
        string text, string apiKey, string modelId, CancellationToken ct = default)
    {
        var prompt = BuildNormalizePrompt(text);
        // Placeholder detection gets twice the field prompt's token cap, since each entry carries
        // originalText, label and context as well as the code.
        var response = await SendAsync(prompt, apiKey, modelId, 8192, ct);
        return ParseNormalizeResponse(response);
    }

    public async Task<AiTestResult> TestConnectionAsync(
        string apiKey, string modelId, CancellationToken ct = default)
    {
        // Only whether the round trip succeeds matters; the reply text is discarded. Any
        // exception, including cancellation, is turned into a failed result carrying its message.
        try
        {
            await SendAsync("Reply with OK", apiKey, modelId, 16, ct);
            return new AiTestResult(true, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "OpenAI TestConnection failed model {Model}", modelId);
            return new AiTestResult(false, ex.Message);
        }
    }

    private async Task<string> SendAsync(
        string prompt, string apiKey, string modelId, int maxTokens, CancellationToken ct)
    {
        // The anonymous object's property names are serialized as written, so model, messages and
        // max_tokens reach the API under those exact names. A temperature of 0.1 keeps replies
        // close to deterministic.
        var payload = JsonSerializer.Serialize(new
        {
            model = modelId,
            messages = new[] { new { role = "user", content = prompt } },
            temperature = 0.1,
            max_tokens = maxTokens
        });

        // Endpoint is relative, so the request only resolves against the client's BaseAddress.
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json")
        };
        // The key goes on this request's headers, not the client's default headers, so a shared
        // client keeps no key between callers.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        using var response = await _http.SendAsync(request, ct);
        var raw = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            // Log status only, never the key or raw body
            _logger.LogWarning("OpenAI API error {Status} model {Model}", response.StatusCode, modelId);
            // Only the numeric status goes into the message, for example "OpenAI API error (401)".
            throw new InvalidOperationException($"OpenAI API error ({(int)response.StatusCode})");
        }

        return ExtractContent(raw);
    }

    /// <summary>
    /// Reads choices[0].message.content from the response. A body that is not JSON, or that lacks
    /// one of these properties, throws here and out of SendAsync. Such errors are not caught by the
    /// parsers, which only run afterwards. A null content becomes an empty string, and the parsers
    /// then report that no array was found.
    /// </summary>
    private static string ExtractContent(string raw)
    {
        using var doc = JsonDocument.Parse(raw);
        return doc.RootElement
            .GetProperty("choices")[0]
            .GetProperty("message")
            .GetProperty("content")
            .GetString() ?? string.Empty;
    }

    private List<AiFieldSuggestion> ParseFieldResponse(string text)
    {
        try
        {
            // The greedy pattern spans from the first '[' to the last ']'. This skips markdown
            // fences or prose around the array, so "```json [{...}] ```" yields just "[{...}]".
            // Extra brackets in trailing prose widen the match, deserialization throws, and the
            // catch returns an empty list.
            var match = Regex.Match(text, @"\[[\s\S]*\]");
            if (!match.Success)
            {
                _logger.LogWarning("OpenAI field response: no JSON array found");
                return new();
            }

            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // A bare JSON null deserializes to null and becomes an empty list.
            var list = JsonSerializer.Deserialize<List<FieldRaw>>(match.Value, opts) ?? new();
            // Entries with no fieldKey are dropped. The key is forced to snake_case, the label
            // falls back to the key, and the type falls back to "Text". A missing isRequired
            // deserializes as false.
            return list
                .Where(r => !string.IsNullOrEmpty(r.FieldKey))
                .Select(r => new AiFieldSuggestion(
                    ToSnakeCase(r.FieldKey),
                    r.Label ?? r.FieldKey,
                    r.FieldType ?? "Text",
                    r.IsRequired))
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse OpenAI field response");
            return new();
        }
    }

    private List<AiNormalizeSuggestion> ParseNormalizeResponse(string text)
    {
        try
        {
            var match = Regex.Match(text, @"\[[\s\S]*\]");
            if (!match.Success)
            {
                _logger.LogWarning("OpenAI normalize response: no JSON array found");
                return new();
            }

            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var list = JsonSerializer.Deserialize<List<NormalizeRaw>>(match.Value, opts) ?? new();
            // Both originalText and fieldCode must be non-blank. The type falls back to lowercase
            // "text", matching the lowercase type list in the normalize prompt, unlike the "Text"
            // default on the field path.
            return list
                .Where(r => !string.IsNullOrWhiteSpace(r.OriginalText) && !string.IsNullOrWhiteSpace(r.FieldCode))
                .Select(r => new AiNormalizeSuggestion(
                    r.OriginalText,
                    ToCamelCase(r.FieldCode),
                    r.Label ?? r.FieldCode ?? string.Empty,
                    r.FieldType ?? "text",
                    r.Context))
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse OpenAI normalize response");
            return new();
        }
    }

    /// <summary>
    /// The $$ raw string makes single braces literal, so the JSON example stays as written and only
    /// {{documentText}} is substituted.
    /// </summary>
    private static string BuildPrompt(string documentText) => $$"""
        You are a document template analyzer. Analyze the following document text and identify all form fields that should be filled in by a user.

        For each field you identify, provide:
        - fieldKey: a unique snake_case identifier (e.g., "employee_name", "start_date")
        - label: a human-readable Vietnamese or English label (e.g., "Họ và tên", "Ngày bắt đầu")
        - fieldType: one of exactly: Text, Textarea, Number, Date, Select, Boolean, Currency, Repeater
        - isRequired: true or false

        Rules:
        - Use Date for dates, Number for integers, Currency for monetary values, Boolean for yes/no, Textarea for long text
        - Use Repeater only for fields that repeat multiple times (like table rows)
        - Generate unique fieldKeys in snake_case
        - Return ONLY a valid JSON array, no markdown, no explanation

        Example: [{"fieldKey":"ho_ten","label":"Họ và tên","fieldType":"Text","isRequired":true}]

        Document text:
        ---
        {{documentText}}
        ---

        JSON array:
        """;

    /// <summary>
    /// The prompt is in Vietnamese and asks for the keys originalText, fieldCode, label, fieldType
    /// and context that NormalizeRaw reads. As with the field prompt, $$ keeps the brace examples
    /// literal.
    /// </summary>
    private static string BuildNormalizePrompt(string documentText) => $$"""
        Bạn là công cụ phân tích template tài liệu hành chính Việt Nam.

        Nhiệm vụ: Tìm TẤT CẢ các vị trí cần điền dữ liệu trong văn bản dưới đây.

        Các dạng placeholder phổ biến cần phát hiện:
        - Ngoặc nhọn: {HoTen}, {ten_cong_ty}
        - Ngoặc vuông: [Họ và tên], [Địa chỉ]
        - Ngoặc nhọn kép: <<FIELD>>, <<Tên>>
        - Gạch chân liên tiếp (3+ ký tự): ____________
        - Dấu chấm liên tiếp (3+ ký tự): ...............
        - Dấu ba chấm: …
        - Pattern ngày tháng: "ngày ... tháng ... năm ...", "ngày__tháng__năm__"
        - Chỗ trống sau dấu hai chấm: "Họ và tên: " (phần để trống)

        Với mỗi placeholder tìm được, trả về:
        - "originalText": chính xác đoạn ký tự cần thay thế trong văn bản (ngắn nhất có thể, không thêm ký tự thừa)
        - "fieldCode": tên biến camelCase không dấu, viết tắt rõ nghĩa (ví dụ: hoTen, ngaySinh, tenCongTy)
        - "label": nhãn tiếng Việt đầy đủ có dấu (ví dụ: "Họ và tên", "Ngày sinh")
        - "fieldType": một trong: "text", "date", "number", "checkbox", "email", "phone", "textarea", "select"
        - "context": 5-10 từ xung quanh vị trí placeholder để nhận biết ngữ cảnh

        Quy tắc bắt buộc:
        - Nếu cùng 1 trường xuất hiện nhiều lần, chỉ liệt kê 1 lần với fieldCode duy nhất
        - originalText phải là chuỗi tồn tại CHÍNH XÁC trong văn bản đầu vào
        - Không bịa đặt field không có trong văn bản
        - Trả về JSON array thuần túy, không có markdown, không có giải thích

        Văn bản cần phân tích:
        ---
        {{documentText}}
        ---

        """;

    /// <summary>
    /// Removes everything except ASCII letters, digits, underscores and whitespace, splits on
    /// spaces, lowercases, and joins with underscores. "Start Date!" becomes "start_date", but
    /// "startDate" becomes "startdate" because camel humps are not split. Input made only of
    /// stripped characters gives an empty string.
    /// </summary>
    private static string ToSnakeCase(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;
        var words = Regex.Replace(input, @"[^a-zA-Z0-9_\s]", "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return string.Join("_", words.Select(w => w.ToLowerInvariant()));
    }

    private static string ToCamelCase(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;
        // FormD decomposition splits accented letters into a base letter plus nonspacing marks,
        // which the loop drops, so "Họ tên" becomes "Ho ten". Letters with no decomposition, such
        // as "đ", survive here and are removed by the ASCII filter below.
        var normalized = input.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(normalized.Length);
        foreach (var c in normalized)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        // Splits on runs of whitespace, underscores or hyphens, and between a lowercase letter or
        // digit and a following capital. So "ho_ten" gives ["ho","ten"] and "tenCongTy" gives
        // ["ten","Cong","Ty"]. Runs of capitals are not split, so "HTTPServer" stays one word.
        var words = System.Text.RegularExpressions.Regex.Split(sb.ToString(), @"[\s_\-]+|(?<=[a-z0-9])(?=[A-Z])")
            .Select(w => System.Text.RegularExpressions.Regex.Replace(w, @"[^a-zA-Z0-9]", ""))
            .Where(w => !string.IsNullOrEmpty(w))
            .ToList();
        // If no ASCII letters or digits remain, the original input is returned unchanged.
        if (words.Count == 0) return input;
        var result = new System.Text.StringBuilder();
        result.Append(words[0].ToLowerInvariant());
        for (int i = 1; i < words.Count; i++)
        {
            result.Append(char.ToUpperInvariant(words[i][0]));
            // The rest of each word is lowercased, so "ngay SINH" becomes "ngaySinh".
            if (words[i].Length > 1) result.Append(words[i][1..].ToLowerInvariant());
        }
        return result.ToString();
    }

    // JSON deserialization shapes — camelCase names here match the JSON the LLM returns
    private record FieldRaw(
        [property: JsonPropertyName("fieldKey")] string FieldKey,
        [property: JsonPropertyName("label")] string Label,
        [property: JsonPropertyName("fieldType")] string FieldType,
        [property: JsonPropertyName("isRequired")] bool IsRequired);

    private record NormalizeRaw(
        [property: JsonPropertyName("originalText")] string OriginalText,
        [property: JsonPropertyName("fieldCode")] string FieldCode,
        [property: JsonPropertyName("label")] string Label,
        [property: JsonPropertyName("fieldType")] string FieldType,
        [property: JsonPropertyName("context")] string Context);
}
