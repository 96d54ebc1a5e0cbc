/*
 * Exercises the template and template-folder HTTP routes through clients from the shared
 * ApiFactory fixture. Each test starts from a fresh user made by NewUserAsync, so its counts and
 * its quota start at zero. The status number passed to PostJson is the code the call is expected
 * to answer with.
 */
using System.Net.Http.Json;

namespace MeldaRo.Tests;

public class TemplatesTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public TemplatesTests(ApiFactory factory) => _factory = factory;

    /// <summary>
    /// Posts a name and an optional folderId, expects 201 and returns the new id; a null folderId
    /// leaves the template unfiled.
    /// </summary>
    private static async Task<string> CreateTemplate(HttpClient client, string name, string? folderId = null)
        => (await client.PostJson("/api/Templates", new { name, folderId }, 201)).GetProperty("id").GetString()!;

    [Fact]
    public async Task Folders_are_created_listed_renamed_and_deleted_with_or_without_their_templates()
    {
        var client = await _factory.NewUserAsync();
        var keep = (await client.PostJson("/api/template-folders", new { name = "Keep" }, 201)).GetProperty("id").GetString();
        var drop = (await client.PostJson("/api/template-folders", new { name = "Drop" }, 201)).GetProperty("id").GetString();
        // A name of only spaces is refused like an empty one, so names are judged after trimming,
        // as the "  A  " to "A" case further down also shows.
        await client.PostJson("/api/template-folders", new { name = "   " }, 422);
        // The failed rename leaves "Drop" in place, which is why the list still counts 2 folders.
        Assert.Equal(422, (int)(await client.PutAsJsonAsync($"/api/template-folders/{drop}", new { name = "" })).StatusCode);
        var kept = await CreateTemplate(client, "Kept", keep);
        var dropped = await CreateTemplate(client, "Dropped", drop);

        var renamed = await (await client.PutAsJsonAsync($"/api/template-folders/{keep}", new { name = "Kept folder" })).Json();
        Assert.Equal("Kept folder", renamed.GetProperty("name").GetString());
        Assert.Equal(2, (await client.GetJson("/api/template-folders")).GetArrayLength());

        // Deleting a folder without deleteTemplates keeps its templates and sets their folderId to
        // null.
        Assert.Equal(204, (int)(await client.DeleteAsync($"/api/template-folders/{keep}")).StatusCode);
        var unfiled = await client.GetJson($"/api/Templates/{kept}");
        Assert.Equal(System.Text.Json.JsonValueKind.Null, unfiled.GetProperty("folderId").ValueKind);

        // With deleteTemplates=true the folder's templates go too, so the "Dropped" template
        // answers 404 and no folders remain.
        Assert.Equal(204, (int)(await client.DeleteAsync($"/api/template-folders/{drop}?deleteTemplates=true")).StatusCode);
        Assert.Equal(404, (int)(await client.GetAsync($"/api/Templates/{dropped}")).StatusCode);
        Assert.Equal(0, (await client.GetJson("/api/template-folders")).GetArrayLength());
    }

    [Fact]
    public async Task Templates_are_created_read_listed_updated_moved_and_deleted()
    {
        var client = await _factory.NewUserAsync();
        // A second user proves that templates are visible only to their owner.
        var other = await _factory.NewUserAsync();
        var folder = (await client.PostJson("/api/template-folders", new { name = "Hợp đồng" }, 201)).GetProperty("id").GetString();
        var a = await CreateTemplate(client, "  A  ");
        var b = await CreateTemplate(client, "B", folder);
        await CreateTemplate(client, "C");
        // A well-formed folder id that matches no folder gives 404, while an empty name gives 422.
        await client.PostJson("/api/Templates", new { name = "X", folderId = Guid.NewGuid() }, 404);
        await client.PostJson("/api/Templates", new { name = "" }, 422);

        var got = await client.GetJson($"/api/Templates/{a}");
        Assert.Equal("A", got.GetProperty("name").GetString());
        Assert.Equal("Draft", got.GetProperty("statusName").GetString());
        Assert.Equal(404, (int)(await other.GetAsync($"/api/Templates/{a}")).StatusCode);

        // With the three templates A, B and C and a limit of 2, page 2 holds only the third item,
        // while totalCount still reports all 3.
        var page = await client.GetJson("/api/Templates?page=2&limit=2");
        Assert.Equal(3, page.GetProperty("totalCount").GetInt32());
        Assert.Equal(1, page.GetProperty("items").GetArrayLength());
        // Only B is in the folder, and A has not been moved yet, so the noFolder filter counts A
        // and C.
        Assert.Equal(1, (await client.GetJson($"/api/Templates?folderId={folder}")).GetProperty("totalCount").GetInt32());
        Assert.Equal(2, (await client.GetJson("/api/Templates?noFolder=true")).GetProperty("totalCount").GetInt32());

        // The patch sends only a description, and the name is kept, so omitted fields are left
        // unchanged.
        var updated = await (await client.PatchAsJsonAsync($"/api/Templates/{a}", new { description = "mô tả" })).Json();
        Assert.Equal("A", updated.GetProperty("name").GetString());
        Assert.Equal("mô tả", updated.GetProperty("description").GetString());

        var moved = await (await client.PatchAsJsonAsync($"/api/Templates/{a}/folder", new { folderId = folder })).Json();
        Assert.Equal(folder, moved.GetProperty("folderId").GetString());

        Assert.Equal(204, (int)(await client.DeleteAsync($"/api/Templates/{b}")).StatusCode);
        var foreign = await CreateTemplate(other, "Foreign");
        // The ids hold a, another user's template, a non-GUID and a repeat of a. Only a is
        // deleted, once; the foreign id is skipped and its owner can still read it.
        var bulk = await client.PostJson("/api/Templates/bulk-delete", new { ids = new[] { a, foreign, "not-a-guid", a } });
        Assert.Equal(1, bulk.GetProperty("deleted").GetInt32());
        Assert.Equal(200, (int)(await other.GetAsync($"/api/Templates/{foreign}")).StatusCode);
    }

    [Fact]
    public async Task Body_and_form_values_that_do_not_bind_answer_422()
    {
        var client = await _factory.NewUserAsync();
        // A folderId that is not a GUID fails JSON binding and gives 422, with the error keyed by
        // the JSON path "$.folderId".
        var refused = await client.PostJson("/api/Templates", new { name = "x", folderId = "zzz" }, 422);
        Assert.True(refused.GetProperty("errors").TryGetProperty("$.folderId", out _));

        var form = new MultipartFormDataContent { { new ByteArrayContent([1]), "file", "goi.sfpkg" }, { new StringContent("not-a-guid"), "folderId" } };
        // A form field that does not bind is refused the same way, and the empty list below shows
        // nothing was imported.
        Assert.Equal(422, (int)(await client.PostAsync("/api/Templates/import", form)).StatusCode);
        Assert.Equal(0, (await client.GetJson("/api/Templates")).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task A_free_user_cannot_create_a_sixth_template()
    {
        var client = await _factory.NewUserAsync();
        // Five templates fill the free plan, so the sixth answers 402 with the code
        // "template_quota".
        for (var i = 0; i < 5; i++)
            await CreateTemplate(client, $"T{i}");

        var refused = await client.PostJson("/api/Templates", new { name = "T5" }, 402);
        Assert.Equal("template_quota", refused.GetProperty("code").GetString());
    }
}
