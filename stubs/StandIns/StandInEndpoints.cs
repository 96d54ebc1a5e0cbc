// Stand-in, not the real services: endpoints that answer in place of the OpenAI, Gemini and Claude
// HTTP APIs (AI field suggestion and placeholder detection) and the Zalo sign-in server (token
// exchange and profile). Replies are computed from the request; nothing is canned.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MeldaRo.StandIns;

public static class StandInEndpoints
{
    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    // The line and "---" that open the document text in the analyzers' field-suggestion prompt
    // (BuildPrompt) and placeholder-detection prompt (BuildNormalizePrompt); the document ends at
    // the last "\n---". The instructions above these lines (with their examples) are not read.
    private static readonly Regex DocumentStart = new(@"(Document text|Văn bản cần phân tích):\r?\n---\r?\n");

    // A blank: "[Label]", a run of 2+ underscores, or a run of 2+ dots or an ellipsis char.
    private static readonly Regex Blank = new(@"\[(?<label>[^\[\]]*\p{L}[^\[\]]*)\]|_{2,}|(?:\.{2}|…)[.…]*");
    private static readonly char[] SentenceEnd = ['.', '!', '?', ';'];
    private static readonly char[] LabelTrim = [' ', '\t', '\u00A0', ':', ',', ';', '-', '–', '•', '*', '+'];

    public static void Map(WebApplication app)
    {
        // OpenAI chat completions: key in "Authorization: Bearer <key>".
        app.MapPost("/v1/chat/completions", async (HttpRequest req) =>
        {
            var auth = req.Headers.Authorization.ToString();
            if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || auth[7..].Trim().Length == 0)
                return OpenAiError(401, "You didn't provide an API key. Provide it in the Authorization header (Bearer <key>).");
            var body = await ReadJson(req);
            var prompt = LastText(body, "messages", "content");
            if (prompt is null) return OpenAiError(400, "The body must be JSON with a 'messages' array.");
            var choice = new { index = 0, message = new { role = "assistant", content = Answer(prompt) }, finish_reason = "stop" };
            return Results.Json(new { id = "chatcmpl-standin", @object = "chat.completion", model = Str(body, "model"), choices = new[] { choice } }, Json);
        });

        // Claude messages: key in "x-api-key".
        app.MapPost("/v1/messages", async (HttpRequest req) =>
        {
            if (string.IsNullOrWhiteSpace(req.Headers["x-api-key"]))
                return ClaudeError(401, "authentication_error", "x-api-key header is required");
            var body = await ReadJson(req);
            var prompt = LastText(body, "messages", "content");
            if (prompt is null) return ClaudeError(400, "invalid_request_error", "The body must be JSON with a 'messages' array.");
            var content = new[] { new { type = "text", text = Answer(prompt) } };
            return Results.Json(new { id = "msg_standin", type = "message", role = "assistant", model = Str(body, "model"), content, stop_reason = "end_turn" }, Json);
        });

        // Gemini generateContent: key in "x-goog-api-key" or the "key" query field.
        app.MapPost("/v1beta/models/{model}:generateContent", async (HttpRequest req, string model) =>
        {
            if (string.IsNullOrWhiteSpace(req.Headers["x-goog-api-key"]) && string.IsNullOrWhiteSpace(req.Query["key"]))
                return GeminiError(401, "UNAUTHENTICATED", "API key not valid. Please pass a valid API key.");
            var body = await ReadJson(req);
            var prompt = LastText(body, "contents", "parts");
            if (prompt is null) return GeminiError(400, "INVALID_ARGUMENT", "The body must be JSON with a 'contents' array.");
            var candidate = new { content = new { role = "model", parts = new[] { new { text = Answer(prompt) } } }, finishReason = "STOP", index = 0 };
            return Results.Json(new { candidates = new[] { candidate }, modelVersion = model }, Json);
        });

        // Zalo token exchange: app_id, code, grant_type as form or query fields, header secret_key.
        // Errors come back with HTTP 200 and a non-zero "error", as Zalo's own server does.
        app.MapPost("/v4/access_token", async (HttpRequest req) =>
        {
            var form = req.HasFormContentType ? await req.ReadFormAsync() : null;
            var code = form?["code"].ToString() is { Length: > 0 } c ? c : req.Query["code"].ToString();
            if (string.IsNullOrWhiteSpace(code))
                return Results.Json(new { error = -14002, error_name = "Invalid parameter", error_description = "code is required" }, Json);
            return Results.Json(new { access_token = "zat_" + Sha256Hex(code), refresh_token = "zrt_" + Sha256Hex("refresh:" + code), expires_in = "3600" }, Json);
        });

        // Zalo profile: header access_token; only tokens of this stand-in's own form are known.
        app.MapGet("/v2.0/me", (HttpRequest req) =>
        {
            var token = req.Headers["access_token"].ToString();
            if (!Regex.IsMatch(token, @"\Azat_[0-9a-f]{64}\z"))
                return Results.Json(new { error = -216, message = "Access token is invalid" }, Json);
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(token));
            var id = string.Concat(hash.Take(16).Select((b, i) => i == 0 ? (char)('1' + b % 9) : (char)('0' + b % 10)));
            return Results.Json(new { id, name = "Zalo user " + id[^4..] }, Json);
        });
    }

    // The reply text: a JSON array for the field-suggestion or placeholder-detection prompt,
    // "OK" for anything else (the connection test).
    private static string Answer(string prompt)
    {
        var start = DocumentStart.Match(prompt);
        if (!start.Success) return "OK";
        var from = start.Index + start.Length;
        var end = prompt.LastIndexOf("\n---", StringComparison.Ordinal);
        var blanks = FindBlanks(end >= from ? prompt[from..end] : prompt[from..]);
        return start.Groups[1].Value == "Document text"
            ? JsonSerializer.Serialize(blanks.Select(b => new { fieldKey = b.Key, label = b.Label, fieldType = b.Type, isRequired = false }), Json)
            : JsonSerializer.Serialize(blanks.Select(b => new { originalText = b.Original, fieldCode = CamelCase(b.Key), label = b.Label, fieldType = b.Type, context = b.Line }), Json);
    }

    private record Found(string Original, string Key, string Label, string Type, string Line);

    // Each blank once per key (first one wins); the label is the bracket text, or the words before
    // the run back to the start of the line, the previous blank or the end of a sentence.
    private static List<Found> FindBlanks(string text)
    {
        var found = new List<Found>();
        var keys = new HashSet<string>();
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            var from = 0;
            foreach (Match m in Blank.Matches(line))
            {
                var bracket = m.Groups["label"];
                var label = bracket.Success ? bracket.Value : line[from..m.Index];
                if (!bracket.Success) label = label[(label.LastIndexOfAny(SentenceEnd) + 1)..];
                label = label.Trim(LabelTrim);
                from = m.Index + m.Length;
                var key = SnakeCase(label);
                if (key.Length == 0 || !keys.Add(key)) continue;
                var lower = label.Normalize(NormalizationForm.FormC).ToLowerInvariant();
                var type = lower.Contains("ngày") || lower.Contains("date") ? "date" : "text";
                found.Add(new Found(m.Value, key, label, type, line.Trim()));
            }
        }
        return found;
    }

    // The camelCase code the placeholder-detection prompt asks for: "ho_va_ten" → "hoVaTen".
    private static string CamelCase(string snakeKey) =>
        string.Concat(snakeKey.Split('_').Select((w, i) => i == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..]));

    // snake_case without diacritics: "Họ và tên" → "ho_va_ten", "Địa chỉ" → "dia_chi".
    private static string SnakeCase(string label)
    {
        var sb = new StringBuilder();
        foreach (var ch in label.Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(ch);
        return Regex.Replace(sb.ToString().ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');
    }

    private static async Task<JsonElement?> ReadJson(HttpRequest req)
    {
        try
        {
            using var doc = await JsonDocument.ParseAsync(req.Body);
            return doc.RootElement.Clone();
        }
        catch (JsonException) { return null; }
    }

    // Text of the last entry of body[list]: its [part] is a string, or an array of strings or of
    // objects with "text". Null when the body does not have that shape.
    private static string? LastText(JsonElement? body, string list, string part)
    {
        if (body is not { ValueKind: JsonValueKind.Object } b || !b.TryGetProperty(list, out var items)
            || items.ValueKind != JsonValueKind.Array || items.GetArrayLength() == 0
            || !items[items.GetArrayLength() - 1].TryGetProperty(part, out var p)) return null;
        if (p.ValueKind == JsonValueKind.String) return p.GetString();
        if (p.ValueKind != JsonValueKind.Array) return null;
        return string.Concat(p.EnumerateArray().Select(e =>
            e.ValueKind == JsonValueKind.String ? e.GetString()
            : e.ValueKind == JsonValueKind.Object && e.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()
            : null));
    }

    private static string? Str(JsonElement? body, string name) =>
        body is { ValueKind: JsonValueKind.Object } b && b.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static string Sha256Hex(string s) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    private static IResult OpenAiError(int status, string message) =>
        Results.Json(new { error = new { message, type = "invalid_request_error", param = (string?)null, code = status == 401 ? "invalid_api_key" : null } }, Json, statusCode: status);

    private static IResult ClaudeError(int status, string type, string message) =>
        Results.Json(new { type = "error", error = new { type, message } }, Json, statusCode: status);

    private static IResult GeminiError(int status, string code, string message) =>
        Results.Json(new { error = new { code = status, message, status = code } }, Json, statusCode: status);
}
