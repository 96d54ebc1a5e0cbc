/*
 * Sends document text to the Claude Messages API and turns the replies into field suggestions for
 * templates. SuggestFieldsAsync and DetectPlaceholdersAsync each build a prompt and pass it to
 * SendAsync, which posts one user message and returns the text of the first reply block. Each then
 * parses that text: the bracketed JSON array in it is deserialized into private raw records,
 * filtered, and mapped to domain suggestions with keys normalized to snake_case or camelCase. The
 * only shared state is the injected HttpClient, whose base address the relative endpoint depends
 * on; the key and model travel with each call.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using MeldaRo.Domain.Enums;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Infrastructure.Services.AI;

public class ClaudeAnalyzer : IAiAnalyzerService
{
    // Relative to the client's BaseAddress, set from Ai:Claude:BaseUrl.
    private const string Endpoint = "v1/messages";
    /// <summary>
    /// Sent as the anthropic-version header on every request.
    /// </summary>
    private const string AnthropicVersion = "2023-06-01";

    private readonly HttpClient _http;
    private readonly ILogger<ClaudeAnalyzer> _logger;

    public AiProvider Provider => AiProvider.Claude;

    public ClaudeAnalyzer(HttpClient http, ILogger<ClaudeAnalyzer> logger)
    {
        _http = http;
        _logger = logger;
    }

    /// <summary>
    /// Errors from SendAsync, such as a non-success status, cancellation or an unexpected reply
    /// shape, propagate to the caller; only reply text that cannot be parsed yields an empty list.
    /// </summary>
    public async Task<List<AiFieldSuggestion>> SuggestFieldsAsync(string text, string apiKey, string modelId, CancellationToken ct = default)
    {
        var prompt = BuildPrompt(text);
        var raw = await SendAsync(prompt, apiKey, modelId, maxTokens: 4096, ct);
        return ParseFieldResponse(raw);
    }

    /// <summary>
    /// Same flow as SuggestFieldsAsync, but with the Vietnamese placeholder prompt and double the
    /// token budget.
    /// </summary>
    public async Task<List<AiNormalizeSuggestion>> DetectPlaceholdersAsync(string text, string apiKey, string modelId, CancellationToken ct = default)
    {
        var prompt = BuildNormalizePrompt(text);
        var raw = await SendAsync(prompt, apiKey, modelId, maxTokens: 8192, ct);
        return ParseNormalizeResponse(raw);
    }

    /// <summary>
    /// Any exception is caught and turned into a failed result carrying its message, including a
    /// non-success status, a reply without a text block, or cancellation through ct. The 16-token
    /// cap keeps the probe reply short.
    /// </summary>
    public async Task<AiTestResult> TestConnectionAsync(string apiKey, string modelId, CancellationToken ct = default)
    {
        try
        {
            await SendAsync("Reply with OK", apiKey, modelId, maxTokens: 16, ct);
            return new AiTestResult(true, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Claude TestConnection failed model {Model}", modelId);
            return new AiTestResult(false, ex.Message);
        }
    }

    /// <summary>
    /// Builds a request body with a single user turn. The key goes into a per-request header rather
    /// than onto the shared client, so calls with different keys can use one HttpClient. On
    /// failure, only the status code reaches the log and the exception, not the response body or
    /// the key.
    /// </summary>
    private async Task<string> SendAsync(string prompt, string apiKey, string modelId, int maxTokens, CancellationToken ct)
    {
        var body = JsonSerializer.Serialize(new
        {
            model = modelId,
            max_tokens = maxTokens,
            messages = new[] { new { role = "user", content = prompt } }
        });

        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        request.Headers.Add("x-api-key", apiKey);
        request.Headers.Add("anthropic-version", AnthropicVersion);

        using var response = await _http.SendAsync(request, ct);
        var content = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Claude API error {Status} model {Model}", response.StatusCode, modelId);
            throw new InvalidOperationException($"Claude API error ({(int)response.StatusCode})");
        }

        return ExtractContent(content);
    }

    /// <summary>
    /// Returns the text of the first element of the reply's content array. GetProperty and the
    /// indexer throw if the property is missing or the array is empty, and a JSON null text becomes
    /// an empty string.
    /// </summary>
    private static string ExtractContent(string raw)
    {
        using var doc = JsonDocument.Parse(raw);
        return doc.RootElement
            .GetProperty("content")[0]
            .GetProperty("text")
            .GetString() ?? string.Empty;
    }

    private List<AiFieldSuggestion> ParseFieldResponse(string text)
    {
        try
        {
            // The match is greedy, from the first '[' to the last ']', so prose around the array
            // is dropped. If that prose itself contains brackets, the span grows and
            // deserialization throws into the catch below.
            var match = Regex.Match(text, @"\[[\s\S]*\]");
            if (!match.Success)
            {
                _logger.LogWarning("Claude field response: no JSON array found");
                return new List<AiFieldSuggestion>();
            }

            var json = match.Value;
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // A literal JSON null deserializes to null and becomes an empty list.
            var raw = JsonSerializer.Deserialize<List<FieldRaw>>(json, options) ?? new();

            // Entries without a fieldKey are dropped. The label falls back to the raw, unconverted
            // key, and the type falls back to Text, which matches the capitalized type names the
            // prompt asks for. Duplicate keys are kept as they are.
            return raw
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
            // Parse failures are logged and swallowed, so callers get an empty list instead of an
            // exception.
            _logger.LogWarning(ex, "Failed to parse Claude field response");
            return new List<AiFieldSuggestion>();
        }
    }

    private List<AiNormalizeSuggestion> ParseNormalizeResponse(string text)
    {
        try
        {
            var match = Regex.Match(text, @"\[[\s\S]*\]");
            if (!match.Success)
            {
                _logger.LogWarning("Claude normalize response: no JSON array found");
                return new List<AiNormalizeSuggestion>();
            }

            var json = match.Value;
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var raw = JsonSerializer.Deserialize<List<NormalizeRaw>>(json, options) ?? new();

            // Both originalText and fieldCode must be non-blank. The type falls back to lowercase
            // text, matching this prompt's lowercase vocabulary, and context may stay null.
            return raw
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
            _logger.LogWarning(ex, "Failed to parse Claude normalize response");
            return new List<AiNormalizeSuggestion>();
        }
    }

    /// <summary>
    /// The document text is appended after the raw string literal closes, so braces or quotes
    /// inside it need no escaping.
    /// </summary>
    private static string BuildPrompt(string documentText) =>
"""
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

""" + documentText + "\n---\n\nJSON array:";

    /// <summary>
    /// In this verbatim string the doubled quotes become single quotes in the prompt. It asks for
    /// each placeholder's exact original text, camelCase code, label, type and surrounding context.
    /// </summary>
    private static string BuildNormalizePrompt(string documentText) =>
        @"Bạn là công cụ phân tích template tài liệu hành chính Việt Nam.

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

    /// <summary>
    /// Characters other than ASCII letters, digits, underscore and whitespace are deleted outright,
    /// and the words split on spaces are lowercased and joined with underscores. For example,
    /// "Employee Name!" becomes "employee_name", while "employeeName" becomes "employeename"
    /// because case changes are not split.
    /// </summary>
    private static string ToSnakeCase(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;

        // Keep only ASCII letters, digits, underscores and whitespace
        var words = Regex.Replace(input, @"[^a-zA-Z0-9_\s]", "").Trim()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);

        return string.Join("_", words.Select(w => w.ToLowerInvariant()));
    }

    /// <summary>
    /// Decomposes to FormD and drops non-spacing marks, so accented letters keep their base letter.
    /// It then splits on whitespace, underscores, hyphens and lower-to-upper boundaries. For
    /// example, "Tên công ty" becomes "Ten cong ty" and then "tenCongTy", while "ngaySinhDK" splits
    /// into ngay, Sinh and DK and becomes "ngaySinhDk".
    /// </summary>
    private static string ToCamelCase(string input)
    {
        if (string.IsNullOrEmpty(input)) return input;

        // Bỏ dấu tiếng Việt, giữ ASCII letters/digits/whitespace/underscore/hyphen
        var decomposed = input.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            sb.Append(c);
        }

        var words = Regex.Split(sb.ToString(), @"[\s_\-]+|(?<=[a-z0-9])(?=[A-Z])")
            .Select(w => Regex.Replace(w, @"[^a-zA-Z0-9]", ""))
            .Where(w => !string.IsNullOrEmpty(w))
            .ToList();

        // Input with no ASCII letter or digit left, such as "!!!", is returned unchanged rather
        // than as an empty string.
        if (words.Count == 0) return input;

        var result = new StringBuilder();
        result.Append(words[0].ToLowerInvariant());
        for (int i = 1; i < words.Count; i++)
        {
            // Each later word gets an uppercase first letter with the rest lowercased, which also
            // flattens acronyms.
            result.Append(char.ToUpperInvariant(words[i][0]));
            if (words[i].Length > 1)
                result.Append(words[i].Substring(1).ToLowerInvariant());
        }
        return result.ToString();
    }

    /// <summary>
    /// Wire shape of one field entry; a missing isRequired leaves IsRequired false.
    /// </summary>
    private record FieldRaw(
        [property: System.Text.Json.Serialization.JsonPropertyName("fieldKey")] string? FieldKey,
        [property: System.Text.Json.Serialization.JsonPropertyName("label")] string? Label,
        [property: System.Text.Json.Serialization.JsonPropertyName("fieldType")] string? FieldType,
        [property: System.Text.Json.Serialization.JsonPropertyName("isRequired")] bool IsRequired);

    /// <summary>
    /// Wire shape of one placeholder entry. Every property is nullable, so entries with missing
    /// keys still deserialize and are filtered afterwards.
    /// </summary>
    private record NormalizeRaw(
        [property: System.Text.Json.Serialization.JsonPropertyName("originalText")] string? OriginalText,
        [property: System.Text.Json.Serialization.JsonPropertyName("fieldCode")] string? FieldCode,
        [property: System.Text.Json.Serialization.JsonPropertyName("label")] string? Label,
        [property: System.Text.Json.Serialization.JsonPropertyName("fieldType")] string? FieldType,
        [property: System.Text.Json.Serialization.JsonPropertyName("context")] string? Context);
}
