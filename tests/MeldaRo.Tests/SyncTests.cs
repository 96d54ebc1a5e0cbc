/*
 * Checks the sync changes feed: asked for changes since a timestamp, it must list only the
 * caller's templates with their folder names, and it must refuse an unparseable timestamp.
 */
namespace MeldaRo.Tests;

public class SyncTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public SyncTests(ApiFactory factory) => _factory = factory;

    [Fact]
    public async Task Changes_since_1970_are_the_callers_templates_with_their_folders()
    {
        var client = await _factory.NewUserAsync();
        var other = await _factory.NewUserAsync();
        var folder = (await client.PostJson("/api/template-folders", new { name = "Hợp đồng" }, 201)).GetProperty("id").GetString();
        await client.PostJson("/api/Templates", new { name = "In folder", folderId = folder }, 201);
        await client.PostJson("/api/Templates", new { name = "Loose" }, 201);
        await other.PostJson("/api/Templates", new { name = "Foreign" }, 201);

        // A 1970 cut-off is earlier than anything created here, so every template of the caller
        // counts as a change; Foreign belongs to the other user and must be absent.
        var changes = await client.GetJson("/api/Sync/changes?since=1970-01-01T00:00:00Z");
        var templates = changes.GetProperty("templates").EnumerateArray().ToList();
        Assert.Equal(["In folder", "Loose"], templates.Select(t => t.GetProperty("name").GetString()).Order());
        Assert.Contains(templates, t => t.GetProperty("folderName").GetString() == "Hợp đồng");
        Assert.Equal(0, changes.GetProperty("documents").GetArrayLength());
        // A cut-off far in the future yields no templates, which shows that since actually filters
        // the result.
        Assert.Empty((await client.GetJson("/api/Sync/changes?since=2999-01-01T00:00:00Z")).GetProperty("templates").EnumerateArray());

        Assert.Equal(400, (int)(await client.GetAsync("/api/Sync/changes?since=yesterday")).StatusCode);
    }
}
