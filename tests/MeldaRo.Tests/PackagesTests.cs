/*
 * Round-trips template packages through the API. Each test builds templates, folders and files as
 * one user and downloads a package from an export route. It then posts that package back with
 * Import, as a multipart form to the import or import/preview route, and checks what was created.
 * Create, Import and Templates are helpers shared by the tests, and each test starts from new
 * users made by the shared ApiFactory fixture.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace MeldaRo.Tests;

public class PackagesTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public PackagesTests(ApiFactory factory) => _factory = factory;

    /// <summary>
    /// Posts the body, passing 201 along with it, and returns the id string of the created item;
    /// the null-forgiving GetString assumes the reply carries an id.
    /// </summary>
    private static async Task<string> Create(HttpClient client, string url, object body)
        => (await client.PostJson(url, body, 201)).GetProperty("id").GetString()!;

    /// <summary>
    /// Sends the package under the name goi.sfpkg. A folderId part is added only when one is given,
    /// so null sends no folderId at all, and route chooses import or import/preview under
    /// /api/Templates.
    /// </summary>
    private static async Task<HttpResponseMessage> Import(HttpClient client, byte[] package, string? folderId = null, string route = "import")
    {
        var form = TestDocs.Form(package, "goi.sfpkg");
        if (folderId is not null) form.Add(new StringContent(folderId), "folderId");
        return await client.PostAsync($"/api/Templates/{route}", form);
    }

    /// <summary>
    /// Reads up to 50 templates from the items array of the list reply, which is enough for the few
    /// templates each test makes.
    /// </summary>
    private static async Task<JsonElement[]> Templates(HttpClient client)
        => (await client.GetJson("/api/Templates?limit=50")).GetProperty("items").EnumerateArray().ToArray();

    [Fact]
    public async Task A_template_exported_and_imported_back_keeps_its_files_and_fields_under_a_new_name()
    {
        var client = await _factory.NewUserAsync();
        var id = await Create(client, "/api/Templates", new { name = "Hồ sơ" });
        var file = await TestDocs.Upload(client, id, "Họ tên: {ho_ten}", "Ngày sinh: {ngay_sinh}");
        var field = (await client.GetJson($"/api/Templates/{id}/fields")).EnumerateArray().First(f => f.GetProperty("fieldKey").GetString() == "ho_ten");
        // The override relabels ho_ten before export, so the package is expected to carry Họ và
        // tên as that field's label.
        await client.PutAsJsonAsync($"/api/Templates/{id}/fields/{field.GetProperty("id")}/override", new { customLabel = "Họ và tên" });
        var package = await client.GetByteArrayAsync($"/api/Templates/{id}/export");

        // The original Hồ sơ still exists, so the preview reports one name conflict with the
        // suggested name Hồ sơ (1). The real import below gives the copy that same name.
        var preview = await (await Import(client, package, route: "import/preview")).Json();
        Assert.Equal(1, preview.GetProperty("totalTemplates").GetInt32());
        var conflict = Assert.Single(preview.GetProperty("conflicts").EnumerateArray());
        Assert.Equal("Hồ sơ (1)", conflict.GetProperty("suggestedName").GetString());

        var imported = await (await Import(client, package)).Json();
        Assert.Equal(1, imported.GetProperty("filesImported").GetInt32());
        // Finding the copy by the suffixed name both gets its id and shows the import added a new
        // template instead of overwriting the original.
        var copy = (await Templates(client)).Single(t => t.GetProperty("name").GetString() == "Hồ sơ (1)").GetProperty("id").GetString();
        var fields = (await client.GetJson($"/api/Templates/{copy}/fields")).EnumerateArray()
            .Select(f => $"{f.GetProperty("fieldKey")}={f.GetProperty("defaultLabel")}");
        // The overridden label arrives as the copy's default label, while ngay_sinh, which was
        // never relabelled, has its key as its label.
        Assert.Equal(["ho_ten=Họ và tên", "ngay_sinh=ngay_sinh"], fields);
        var copyFile = Assert.Single((await client.GetJson($"/api/Templates/{copy}/files")).EnumerateArray());
        Assert.Equal(["ho_ten", "ngay_sinh"], copyFile.GetProperty("fieldKeys").EnumerateArray().Select(k => k.GetString()).Order());
        var bytes = await client.GetByteArrayAsync($"/api/Templates/{copy}/files/{copyFile.GetProperty("id")}/download");
        // The copy's file must hold the same text as the original's; the two are compared through
        // TestDocs.Text, not byte for byte.
        Assert.Equal(TestDocs.Text(await client.GetByteArrayAsync($"/api/Templates/{id}/files/{file}/download")), TestDocs.Text(bytes));
    }

    [Fact]
    public async Task A_folder_is_imported_into_another_folder()
    {
        var client = await _factory.NewUserAsync();
        // Builds Gốc > Hợp đồng > Phụ lục and a separate Đích folder. Only Hợp đồng and what is
        // under it are exported, and Đích is the import target.
        var parent = await Create(client, "/api/template-folders", new { name = "Gốc" });
        var folder = await Create(client, "/api/template-folders", new { name = "Hợp đồng", parentId = parent });
        await Create(client, "/api/template-folders", new { name = "Phụ lục", parentId = folder });
        var target = await Create(client, "/api/template-folders", new { name = "Đích" });
        foreach (var name in new[] { "A", "B" })
            await TestDocs.Upload(client, await Create(client, "/api/Templates", new { name, folderId = folder }), "{so_hd}");
        var package = await client.GetByteArrayAsync($"/api/template-folders/{folder}/export");

        var imported = await (await Import(client, package, target)).Json();
        Assert.Equal(2, imported.GetProperty("templatesCreated").GetInt32());
        var copy = (await client.GetJson("/api/template-folders")).EnumerateArray()
            .Single(f => f.GetProperty("parentId").GetString() == target);
        Assert.Equal("Hợp đồng", copy.GetProperty("name").GetString());
        // The subfolder must come along too, re-parented to the copy rather than to the original
        // Hợp đồng.
        Assert.Contains((await client.GetJson("/api/template-folders")).EnumerateArray(), f =>
            f.GetProperty("name").GetString() == "Phụ lục" && f.GetProperty("parentId").GetString() == copy.GetProperty("id").GetString());
        var inCopy = (await Templates(client)).Where(t => t.GetProperty("folderId").GetString() == copy.GetProperty("id").GetString());
        Assert.Equal(["A", "B"], inCopy.Select(t => t.GetProperty("name").GetString()).Order());
    }

    [Fact]
    public async Task Export_all_is_recreated_for_another_user()
    {
        var client = await _factory.NewUserAsync();
        var other = await _factory.NewUserAsync();
        var folder = await Create(client, "/api/template-folders", new { name = "Hợp đồng" });
        await Create(client, "/api/template-folders", new { name = "Phụ lục", parentId = folder });
        await TestDocs.Upload(client, await Create(client, "/api/Templates", new { name = "A", folderId = folder }), "{so_hd}");
        await Create(client, "/api/Templates", new { name = "B" });

        // The first user's export-all is imported by the second user, who owns nothing yet. Both
        // folders and both templates, including B with no file, must be rebuilt in the second
        // user's account.
        var imported = await (await Import(other, await client.GetByteArrayAsync("/api/Templates/export-all"))).Json();
        Assert.Equal(2, imported.GetProperty("foldersCreated").GetInt32());
        var folders = (await other.GetJson("/api/template-folders")).EnumerateArray().ToArray();
        Assert.Equal(["Hợp đồng", "Phụ lục"], folders.Select(f => f.GetProperty("name").GetString()).Order());
        var templates = await Templates(other);
        Assert.Equal(["A", "B"], templates.Select(t => t.GetProperty("name").GetString()).Order());
        // Only A had a file uploaded, so a fileCount of 1 shows that files travel with export-all.
        Assert.Equal(1, templates.Single(t => t.GetProperty("name").GetString() == "A").GetProperty("fileCount").GetInt32());
    }

    [Fact]
    public async Task Bad_packages_missing_files_and_foreign_folders_are_refused()
    {
        var client = await _factory.NewUserAsync();
        var other = await _factory.NewUserAsync();
        // Both routes must refuse the same malformed input. A one-byte body and a real docx that
        // is not a package give 400, and a form with only an empty folderId and no file part gives
        // the missing_file error.
        foreach (var route in new[] { "import", "import/preview" })
        {
            Assert.Equal(400, (int)(await Import(client, "x"u8.ToArray(), route: route)).StatusCode);
            Assert.Equal(400, (int)(await Import(client, TestDocs.Docx(["không phải gói"]), route: route)).StatusCode);
            var missing = await client.PostAsync($"/api/Templates/{route}", new MultipartFormDataContent { { new StringContent(""), "folderId" } });
            Assert.Equal("missing_file", (await missing.Json()).GetProperty("error").GetString());
        }
        var package = await client.GetByteArrayAsync("/api/Templates/export-all");
        var foreign = await Create(other, "/api/template-folders", new { name = "Của người khác" });
        // A valid package aimed at a folder owned by the other user gives 404, and so does
        // exporting a template id that does not exist.
        Assert.Equal(404, (int)(await Import(client, package, foreign)).StatusCode);
        Assert.Equal(404, (int)(await client.GetAsync($"/api/Templates/{Guid.NewGuid()}/export")).StatusCode);
    }
}
