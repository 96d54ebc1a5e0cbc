using System.Net.Http.Json;
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace MeldaRo.Tests;

/// <summary>
/// A second fixture whose Settings turn PerpetualEditionEnabled on, so one test class can compare
/// both editions.
/// </summary>
public class PerpetualEditionFactory : ApiFactory
{
    protected override IDictionary<string, string?> Settings => new Dictionary<string, string?>
    {
        ["PerpetualEditionEnabled"] = "true",
    };
}

public class AiTests : IClassFixture<StandInFactory>, IClassFixture<PerpetualEditionFactory>
{
    private readonly StandInFactory _factory;
    private readonly PerpetualEditionFactory _perpetual;

    /// <summary>
    /// xUnit builds each IClassFixture once and shares it across this class's tests, which is why
    /// each test makes its own user instead of reusing one client.
    /// </summary>
    public AiTests(StandInFactory factory, PerpetualEditionFactory perpetual) => (_factory, _perpetual) = (factory, perpetual);

    /// <summary>
    /// Creates a template (201 expected) and returns its id together with the file id that
    /// TestDocs.Upload returns for a document made of the given paragraphs.
    /// </summary>
    private static async Task<(string Template, string File)> TemplateWith(HttpClient client, params string[] paragraphs)
    {
        var id = (await client.PostJson("/api/Templates", new { name = "Hồ sơ" }, 201)).GetProperty("id").GetString()!;
        return (id, await TestDocs.Upload(client, id, paragraphs));
    }

    /// <summary>
    /// Maps fieldKey to defaultLabel; ToDictionary throws on a repeated key, so a duplicate field
    /// also fails the test.
    /// </summary>
    private static async Task<Dictionary<string, string>> Labels(HttpClient client, string templateId)
        => (await client.GetJson($"/api/Templates/{templateId}/fields")).EnumerateArray()
            .ToDictionary(f => f.GetProperty("fieldKey").GetString()!, f => f.GetProperty("defaultLabel").GetString()!);

    /// <summary>
    /// Gives the status code without asserting success, so refusals such as 404 and 422 can be
    /// compared directly.
    /// </summary>
    private static async Task<int> Status(Task<HttpResponseMessage> call) => (int)(await call).StatusCode;

    [Fact]
    public async Task Keys_are_saved_reported_and_deleted_per_provider()
    {
        var client = await _factory.NewUserAsync();
        // Deleting a key that was never stored is 404, not a silent 204.
        Assert.Equal(404, await Status(client.DeleteAsync("/api/Integrations/gemini-key")));

        await client.PostJson("/api/Integrations/gemini-key", new { apiKey = "gemini-secret" }, 204);
        await client.PostJson("/api/Integrations/ai-key", new { provider = "openai", apiKey = "openai-secret" }, 204);
        // A provider outside the supported set is refused with 422 rather than stored.
        await client.PostJson("/api/Integrations/ai-key", new { provider = "Mistral", apiKey = "x" }, 422);
        var status = await client.GetStringAsync("/api/Integrations");
        // All stored keys contain "secret", so this checks that the status reply never echoes a
        // key back.
        Assert.DoesNotContain("secret", status);
        var json = JsonDocument.Parse(status).RootElement;
        Assert.True(json.GetProperty("hasGeminiKey").GetBoolean());
        Assert.True(json.GetProperty("hasOpenAiKey").GetBoolean());
        Assert.False(json.GetProperty("hasClaudeKey").GetBoolean());

        // The key was saved as "openai" and is deleted as "OpenAI", so the provider name is
        // matched without regard to case.
        Assert.Equal(204, await Status(client.DeleteAsync("/api/Integrations/ai-key?provider=OpenAI")));
        // An unknown provider is refused with 422 on delete as well.
        Assert.Equal(422, await Status(client.DeleteAsync("/api/Integrations/ai-key?provider=Mistral")));
        Assert.Equal(204, await Status(client.DeleteAsync("/api/Integrations/gemini-key")));
        json = await client.GetJson("/api/Integrations");
        Assert.False(json.GetProperty("hasGeminiKey").GetBoolean());
        Assert.False(json.GetProperty("hasOpenAiKey").GetBoolean());
    }

    [Fact]
    public async Task Connection_test_succeeds_per_provider_and_reports_a_refusal()
    {
        var client = await _factory.NewUserAsync();
        foreach (var provider in new[] { "OpenAI", "Gemini", "Claude" })
            Assert.True((await client.PostJson("/api/Integrations/ai-test", new { provider, apiKey = "k" })).GetProperty("success").GetBoolean());

        // Without a key in the request the stored one is used; with none stored, 422.
        await client.PostJson("/api/Integrations/ai-test", new { provider = "Claude" }, 422);
        await client.PostJson("/api/Integrations/ai-key", new { provider = "Claude", apiKey = "stored" }, 204);
        Assert.True((await client.PostJson("/api/Integrations/ai-test", new { provider = "Claude" })).GetProperty("success").GetBoolean());

        // A refusal by the provider comes back as a normal JSON reply with success false and the
        // HTTP status as the message, not as an error status of this API.
        var refused = await client.PostJson("/api/Integrations/ai-test", new { provider = "Gemini", apiKey = "k", modelId = "no/such-model" });
        Assert.False(refused.GetProperty("success").GetBoolean());
        Assert.Equal("HTTP 404", refused.GetProperty("errorMessage").GetString());
    }

    [Fact]
    public async Task Preference_takes_a_catalogue_model_of_its_provider_and_models_are_public()
    {
        var client = await _factory.NewUserAsync();
        await client.PostJson("/api/Integrations/ai-key", new { provider = "Claude", apiKey = "k" }, 204);
        Assert.Equal(204, await Status(client.PutAsJsonAsync("/api/Integrations/ai-preference", new { provider = "Claude", modelId = "claude-sonnet-4-6" })));
        // gpt-4o is in the catalogue but not under Claude, so pairing it with Claude is refused
        // and the earlier preference stays, as the next line checks.
        Assert.Equal(422, await Status(client.PutAsJsonAsync("/api/Integrations/ai-preference", new { provider = "Claude", modelId = "gpt-4o" })));
        Assert.Equal("claude-sonnet-4-6", (await client.GetJson("/api/Integrations")).GetProperty("preferredAiModel").GetString());

        // The catalogue is read with a client of no user, which shows the models list needs no
        // sign-in; each of the three providers appears at least once.
        var models = (await _factory.CreateClient().GetJson("/api/Integrations/ai-models")).EnumerateArray().ToList();
        Assert.Equal(["Claude", "Gemini", "OpenAI"], models.Select(m => m.GetProperty("provider").GetString()).Distinct().Order());
    }

    [Fact]
    public async Task Analyze_in_ai_and_both_modes_adds_the_suggested_fields()
    {
        var client = await _factory.NewUserAsync();
        var (ai, _) = await TemplateWith(client, "Họ và tên: ........");
        // With no AI key stored, AI analysis (mode 3) is refused with 422; the same call succeeds
        // once a Gemini key exists.
        await client.PostJson($"/api/Templates/{ai}/analyze", new { mode = 3 }, 422);

        await client.PostJson("/api/Integrations/gemini-key", new { apiKey = "k" }, 204);
        await client.PostJson($"/api/Templates/{ai}/analyze", new { mode = 3 });
        Assert.Equal("Họ và tên", (await Labels(client, ai))["ho_va_ten"]);

        // Both: the markup fields, and the AI label replaces a label that is still the raw key.
        var (both, _) = await TemplateWith(client, "{ho_va_ten}", "Họ và tên: ........", "Ngày sinh: ____", "Số: {so_hd}");
        await client.PostJson($"/api/Templates/{both}/analyze", new { mode = 4 });
        var labels = await Labels(client, both);
        Assert.Equal(["ho_va_ten", "ngay_sinh", "so_hd"], labels.Keys.Order());
        Assert.Equal("Họ và tên", labels["ho_va_ten"]);
    }

    [Fact]
    public async Task Normalize_preview_suggests_keys_that_apply_writes_as_markers_of_the_linked_fields()
    {
        var client = await _factory.NewUserAsync();
        await client.PostJson("/api/Integrations/gemini-key", new { apiKey = "k" }, 204);
        var (id, file) = await TemplateWith(client, "Bên A: Công ty X", "Họ và tên: ........", "Ngày sinh: __________", "Nơi sinh: [Nơi sinh]");
        // "Bên A: " is 7 characters and "Công ty X" 9, so offset 7 and length 9 make exactly that
        // text bold in paragraph 0.
        await client.PostJson($"/api/Templates/{id}/files/{file}/format-text",
            new { paragraphIndex = 0, charOffset = 7, length = 9, selectedText = "Công ty X", toggleBold = true });
        // An existing field ho_va_ten is created first, so the apply step must link hoVaTen to it
        // instead of making a new field.
        await client.PostJson($"/api/Templates/{id}/fields", new { fieldKey = "ho_va_ten", defaultLabel = "Họ và tên", fieldType = 0 }, 201);

        var preview = await client.PostJson($"/api/Templates/{id}/files/{file}/normalize-preview", new { });
        var mappings = preview.GetProperty("mappings").EnumerateArray().Select(m => new
        {
            originalText = m.GetProperty("originalText").GetString(),
            fieldCode = m.GetProperty("fieldCode").GetString(),
            label = m.GetProperty("label").GetString(),
            fieldType = m.GetProperty("fieldType").GetString(),
        }).ToList();
        // The first paragraph has no blank, so three mappings remain; "[Nơi sinh]" gives its label
        // from the bracket text and the key noiSinh through snake_case then camelCase.
        Assert.Equal(["hoVaTen", "ngaySinh", "noiSinh"], mappings.Select(m => m.fieldCode));

        // hoVaTen is the existing field ho_va_ten, and its marker is written so; the underscores
        // leave the bold run of another paragraph as it was.
        var applied = await client.PostJson($"/api/Templates/{id}/files/{file}/apply-normalization", mappings);
        // Only ngaySinh and noiSinh are new; hoVaTen maps onto the field made above, so 3 mappings
        // create 2 fields.
        Assert.Equal(2, applied.GetProperty("fieldsCreated").GetInt32());
        var bytes = await client.GetByteArrayAsync($"/api/Templates/{id}/files/{file}/download");
        Assert.Equal("Bên A: Công ty X\nHọ và tên: {ho_va_ten}\nNgày sinh: {ngaySinh}\nNơi sinh: {noiSinh}", TestDocs.Text(bytes));
        using var doc = WordprocessingDocument.Open(new MemoryStream(bytes), false);
        // Single also fails if applying split or merged the bold run, so this checks that the run
        // survives intact.
        Assert.NotNull(doc.MainDocumentPart!.Document.Descendants<Run>().Single(r => r.InnerText == "Công ty X").RunProperties?.Bold);
    }

    [Fact]
    public async Task Perpetual_edition_hides_integrations_and_normalize_and_refuses_ai_analysis()
    {
        var client = await _perpetual.NewUserAsync();
        // Each Integrations route, whatever its method, must answer 404 in this edition; every
        // request carries an empty JSON body so that a refusal of the body cannot be mistaken for
        // the route being hidden.
        foreach (var (method, path) in new[] { ("GET", ""), ("GET", "/ai-models"), ("POST", "/gemini-key"), ("DELETE", "/gemini-key"),
                     ("POST", "/ai-key"), ("DELETE", "/ai-key?provider=Gemini"), ("POST", "/ai-test"), ("PUT", "/ai-preference") })
        {
            var request = new HttpRequestMessage(new HttpMethod(method), "/api/Integrations" + path) { Content = JsonContent.Create(new { }) };
            Assert.Equal(404, await Status(client.SendAsync(request)));
        }

        var (id, file) = await TemplateWith(client, "Họ và tên: ........");
        // Normalization is hidden (404), while analysis stays routed and is refused with 422, the
        // same code as a missing key.
        await client.PostJson($"/api/Templates/{id}/files/{file}/normalize-preview", new { }, 404);
        await client.PostJson($"/api/Templates/{id}/analyze", new { mode = 3 }, 422);
    }
}
