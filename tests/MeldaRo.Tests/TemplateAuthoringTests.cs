/*
 * Drives the template authoring API end to end. Fields are created, relabelled, ordered, archived
 * and removed, and analysis finds new fields in uploaded Word files. Preview edits change the
 * stored docx, the preview history undoes and redoes them, and tables become repeater fields. Each
 * test makes a template with NewTemplate, uploads files through TestDocs, calls the routes, and
 * then checks both the field list from Fields or FieldKeys and the text of the downloaded file.
 * Offsets in request bodies count characters within the paragraph chosen by paragraphIndex.
 */
using System.Net.Http.Json;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace MeldaRo.Tests;

public class TemplateAuthoringTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public TemplateAuthoringTests(ApiFactory factory) => _factory = factory;

    private static async Task<string> NewTemplate(HttpClient client)
        => (await client.PostJson("/api/Templates", new { name = "Hồ sơ" }, 201)).GetProperty("id").GetString()!;

    private static async Task<JsonElement[]> Fields(HttpClient client, string templateId)
        => (await client.GetJson($"/api/Templates/{templateId}/fields")).EnumerateArray().ToArray();

    private static async Task<string[]> FieldKeys(HttpClient client, string templateId)
        => (await Fields(client, templateId)).Select(f => f.GetProperty("fieldKey").GetString()!).ToArray();

    private static string Id(JsonElement field) => field.GetProperty("id").GetString()!;

    private static async Task<byte[]> Download(HttpClient client, string templateId, string fileId)
        => await client.GetByteArrayAsync($"/api/Templates/{templateId}/files/{fileId}/download");

    /// <summary>
    /// Builds a docx with one intro paragraph and a three-column table. Row 0 is the header and
    /// rows 1 and 2 are data, which is what the repeater requests below rely on.
    /// </summary>
    private static async Task<string> UploadTable(HttpClient client, string templateId)
    {
        var docx = TestDocs.Docx(["Danh sách hàng:"], [["STT", "Tên hàng", "Số lượng"], ["1", "Bút", "2"], ["2", "Vở", "3"]]);
        var response = await client.PostAsync($"/api/Templates/{templateId}/files/upload", TestDocs.Form(docx, "bang.docx"));
        return (await response.Json()).GetProperty("id").GetString()!;
    }

    [Fact]
    public async Task Fields_are_added_overridden_reordered_removed_with_markers_and_archived()
    {
        var client = await _factory.NewUserAsync();
        var id = await NewTemplate(client);
        var file = await TestDocs.Upload(client, id, "Họ tên: {ho_ten}", "Địa chỉ: {dia_chi}");

        // Bad keys fail in different ways: a key starting with a digit gives 422, while a key with
        // capitals gives 400.
        var added = await client.PostJson($"/api/Templates/{id}/fields", new { fieldKey = "so_cmnd", defaultLabel = "Số CMND", fieldType = 0 }, 201);
        await client.PostJson($"/api/Templates/{id}/fields", new { fieldKey = "1-bad", defaultLabel = "x", fieldType = 0 }, 422);
        await client.PostJson($"/api/Templates/{id}/fields", new { fieldKey = "Ho_Ten", defaultLabel = "x", fieldType = 0 }, 400);
        var fields = await Fields(client, id);
        var hoTen = Id(fields.Single(f => f.GetProperty("fieldKey").GetString() == "ho_ten"));
        var diaChi = Id(fields.Single(f => f.GetProperty("fieldKey").GetString() == "dia_chi"));

        // customType 1 comes back named Textarea, and the custom label replaces defaultLabel in
        // the reply.
        var overridden = await (await client.PutAsJsonAsync($"/api/Templates/{id}/fields/{hoTen}/override", new { customLabel = "Họ và tên", customType = 1 })).Json();
        Assert.Equal("Họ và tên", overridden.GetProperty("defaultLabel").GetString());
        Assert.Equal("Textarea", overridden.GetProperty("fieldTypeName").GetString());

        // The posted order puts the added so_cmnd first, and the field list must follow that order
        // exactly rather than the order the markers appear in the file.
        await client.PostJson($"/api/Templates/{id}/fields/reorder", new { fieldIds = new[] { Id(added), diaChi, hoTen } }, 204);
        Assert.Equal(["so_cmnd", "dia_chi", "ho_ten"], await FieldKeys(client, id));

        // With removeMarkers=true the {dia_chi} text is also stripped from the stored file.
        Assert.Equal(204, (int)(await client.DeleteAsync($"/api/Templates/{id}/fields/{diaChi}?removeMarkers=true")).StatusCode);
        Assert.DoesNotContain("{dia_chi}", TestDocs.Text(await Download(client, id, file)));

        // Of the two ids sent, only so_cmnd has no marker in the file, so exactly one field is
        // archived. ho_ten keeps its marker and stays, and it is the only key left because dia_chi
        // was already deleted.
        var archived = await client.PostJson($"/api/Templates/{id}/fields/archive-orphans", new { fieldIds = new[] { Id(added), hoTen } });
        Assert.Equal(1, archived.GetProperty("archived").GetInt32());
        Assert.Equal(["ho_ten"], await FieldKeys(client, id));
    }

    [Fact]
    public async Task Analyze_finds_markers_candidates_and_coloured_text_then_commit_and_finalize()
    {
        var client = await _factory.NewUserAsync();
        var other = await _factory.NewUserAsync();
        var id = await NewTemplate(client);
        // Finalizing a template that has no files yet is refused with 409.
        await client.PostJson($"/api/Templates/{id}/finalize", new { }, 409);
        var file = await TestDocs.Upload(client, id, "Họ tên: ............", "Địa chỉ: ............", "Ngày sinh: {ngay_sinh}");

        var ngaySinh = Id((await Fields(client, id)).Single());
        // Deleting without removeMarkers leaves {ngay_sinh} in the file, so analysis in mode 0
        // brings the field back from that marker.
        await client.DeleteAsync($"/api/Templates/{id}/fields/{ngaySinh}");
        await client.PostJson($"/api/Templates/{id}/analyze", new { mode = 0 });
        Assert.Equal(["ngay_sinh"], await FieldKeys(client, id));

        // Mode 1 finishes within the call and reports Completed. It turns the dotted blanks after
        // Họ tên and Địa chỉ into candidate fields, listed in the order they appear in the file.
        var job = await client.PostJson($"/api/Templates/{id}/analyze", new { mode = 1 });
        Assert.Equal("Completed", job.GetProperty("status").GetString());
        var candidates = (await Fields(client, id)).Where(f => f.GetProperty("isCandidate").GetBoolean());
        Assert.Equal(["ho_ten", "dia_chi"], candidates.Select(f => f.GetProperty("fieldKey").GetString()));

        // Another user's commit gets 404. The owner's commit returns how many candidates became
        // real fields and writes their markers in place of the dots. A second commit returns 0
        // because no candidates remain.
        Assert.Equal(404, (int)(await other.PostAsync($"/api/Templates/{id}/commit", null)).StatusCode);
        Assert.Equal(2, (await client.PostJson($"/api/Templates/{id}/commit", new { })).GetInt32());
        Assert.Contains("Họ tên: {ho_ten}\nĐịa chỉ: {dia_chi}", TestDocs.Text(await Download(client, id, file)));
        Assert.All(await Fields(client, id), f => Assert.False(f.GetProperty("isCandidate").GetBoolean()));
        Assert.Equal(0, (await client.PostJson($"/api/Templates/{id}/commit", new { })).GetInt32());

        var colored = await TestDocs.Upload(client, id, "Chức vụ: Giám đốc");
        // Offset 9 skips Chức vụ, the colon and the space, and length 8 covers Giám đốc. Colouring
        // that text red lets mode 2 add the field chuc_vu.
        await client.PostJson($"/api/Templates/{id}/files/{colored}/format-text",
            new { paragraphIndex = 0, charOffset = 9, length = 8, selectedText = "Giám đốc", textColor = "#FF0000" });
        await client.PostJson($"/api/Templates/{id}/analyze", new { mode = 2 });
        Assert.Contains("chuc_vu", await FieldKeys(client, id));

        var finalized = await client.PostJson($"/api/Templates/{id}/finalize", new { });
        // With files and committed fields in place, finalize now succeeds and the status becomes
        // Active.
        Assert.Equal("Active", finalized.GetProperty("statusName").GetString());
    }

    [Fact]
    public async Task Preview_edits_promote_format_edit_text_and_relink()
    {
        var client = await _factory.NewUserAsync();
        var id = await NewTemplate(client);
        var file = await TestDocs.Upload(client, id, "Tên công ty: ABC", "Người đại diện: Nguyễn Văn A");
        var url = $"/api/Templates/{id}/files/{file}";

        // Offset 16 is just past Người đại diện, the colon and the space, and length 12 spans
        // Nguyễn Văn A. The mixed-case key comes back lowercased, while a key starting with a
        // digit gives 400.
        var promoted = await client.PostJson($"{url}/promote-highlight", new
        {
            paragraphIndex = 1, charOffset = 16, length = 12, selectedText = "Nguyễn Văn A", fieldKey = "Nguoi_Dai_Dien", label = "Người đại diện",
        });
        Assert.Equal("nguoi_dai_dien", promoted.GetProperty("fieldKey").GetString());
        await client.PostJson($"{url}/promote-highlight", new { paragraphIndex = 0, charOffset = 0, length = 3, selectedText = "Tên", fieldKey = "2x" }, 400);

        // Bolding runs first, while ABC is still at offset 13. The edit then grows Tên công ty (11
        // characters) into Tên doanh nghiệp (16), which moves ABC to offset 18.
        await client.PostJson($"{url}/format-text", new { paragraphIndex = 0, charOffset = 13, length = 3, selectedText = "ABC", toggleBold = true });
        await client.PostJson($"{url}/edit-text", new { paragraphIndex = 0, charOffset = 0, length = 11, selectedText = "Tên công ty", newText = "Tên doanh nghiệp" }, 204);
        var bytes = await Download(client, id, file);
        Assert.Equal("Tên doanh nghiệp: ABC\nNgười đại diện: {nguoi_dai_dien}", TestDocs.Text(bytes));
        // Bold is checked on the run whose text is exactly ABC, so the bold request must leave ABC
        // in its own run.
        using (var doc = WordprocessingDocument.Open(new MemoryStream(bytes), false))
            Assert.NotNull(doc.MainDocumentPart!.Document.Descendants<Run>().Single(r => r.InnerText == "ABC").RunProperties?.Bold);
        // Four identical colour requests sent at once must all get 200, so concurrent edits of the
        // same file must not make each other fail.
        var doubleClick = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => client.PostAsJsonAsync($"{url}/format-text",
            new { paragraphIndex = 0, charOffset = 18, length = 3, selectedText = "ABC", textColor = "#FF0000" })));
        Assert.All(doubleClick, r => Assert.Equal(200, (int)r.StatusCode));

        await client.PostJson($"/api/Templates/{id}/fields", new { fieldKey = "dai_dien", defaultLabel = "Đại diện", fieldType = 0 }, 201);
        // Relinking points the file's marker at the existing dai_dien field and archives
        // nguoi_dai_dien, so only dai_dien remains in the list.
        var relinked = await client.PostJson($"/api/Templates/{id}/relink-marker", new { oldKey = "nguoi_dai_dien", newKey = "dai_dien", fileId = file });
        Assert.True(relinked.GetProperty("oldFieldArchived").GetBoolean());
        Assert.Contains("{dai_dien}", TestDocs.Text(await Download(client, id, file)));
        Assert.Equal(["dai_dien"], await FieldKeys(client, id));

        // A field nested in another's instruction goes with it; only the outer field's result stays.
        static Run Char(FieldCharValues type) => new(new FieldChar { FieldCharType = type });
        static Run Code(string code) => new(new FieldCode(code) { Space = SpaceProcessingModeValues.Preserve });
        // Builds Kính gửi: followed by an IF field whose instruction holds a MERGEFIELD with its
        // own begin, separate and end runs; the IF field's shown result is Ông.
        var fielded = await TestDocs.Upload(client, id, TestDocs.Docx(new Body(new Paragraph(
            TestDocs.Run("Kính gửi: "), Char(FieldCharValues.Begin), Code(" IF "), Char(FieldCharValues.Begin), Code(" MERGEFIELD gioi_tinh "),
            Char(FieldCharValues.Separate), TestDocs.Run("«gioi_tinh»"), Char(FieldCharValues.End), Code(" = \"nam\" \"Ông\" \"Bà\" "),
            Char(FieldCharValues.Separate), TestDocs.Run("Ông"), Char(FieldCharValues.End)))));
        // Kính gửi spans 8 characters from offset 0 and lies entirely before the field runs, so
        // only that plain run's text is edited.
        await client.PostJson($"/api/Templates/{id}/files/{fielded}/edit-text",
            new { paragraphIndex = 0, charOffset = 0, length = 8, selectedText = "Kính gửi", newText = "Kính thưa" }, 204);
        Assert.Equal("Kính thưa: Ông", TestDocs.Text(await Download(client, id, fielded)));
    }

    [Fact]
    public async Task Undo_restores_the_file_and_fields_and_redo_reapplies()
    {
        var client = await _factory.NewUserAsync();
        var id = await NewTemplate(client);
        var file = await TestDocs.Upload(client, id, "Người đại diện: Nguyễn Văn A");
        // Undo and redo live under the template's preview path, and each call returns the new
        // canUndo and canRedo state.
        var history = $"/api/Templates/{id}/preview";
        var state = await client.GetJson($"{history}/history");
        Assert.False(state.GetProperty("canUndo").GetBoolean());

        await client.PostJson($"/api/Templates/{id}/files/{file}/promote-highlight",
            new { paragraphIndex = 0, charOffset = 16, length = 12, selectedText = "Nguyễn Văn A", fieldKey = "dai_dien" });
        Assert.True((await client.GetJson($"{history}/history")).GetProperty("canUndo").GetBoolean());

        // One undo reverts both the file text and the field created by the promotion, leaving redo
        // available and nothing more to undo.
        state = await client.PostJson($"{history}/undo", new { });
        Assert.Equal((false, true), (state.GetProperty("canUndo").GetBoolean(), state.GetProperty("canRedo").GetBoolean()));
        Assert.Equal("Người đại diện: Nguyễn Văn A", TestDocs.Text(await Download(client, id, file)));
        Assert.Empty(await FieldKeys(client, id));

        // Redo reapplies the marker and the dai_dien field together, so the state flips back to
        // undo available and no redo.
        state = await client.PostJson($"{history}/redo", new { });
        Assert.Equal((true, false), (state.GetProperty("canUndo").GetBoolean(), state.GetProperty("canRedo").GetBoolean()));
        Assert.Equal("Người đại diện: {dai_dien}", TestDocs.Text(await Download(client, id, file)));
        Assert.Equal(["dai_dien"], await FieldKeys(client, id));
    }

    [Fact]
    public async Task Tables_become_repeaters_one_by_hand_and_all_at_once()
    {
        var client = await _factory.NewUserAsync();
        var id = await NewTemplate(client);
        var file = await UploadTable(client, id);
        var url = $"/api/Templates/{id}/files/{file}/create-repeater-from-table";
        // Builds the request body. Data row 1 is the first row under the header, and the columns
        // map cells 1 and 2 to the keys ten and so_luong. groupName has spaces around it so the
        // trim can be checked.
        object Body(string rootKey, int tableIndex = 0) => new
        {
            tableIndex, dataRowIndex = 1, rootKey, groupName = " Hàng ",
            columns = new[] { new { key = "ten", label = "Tên hàng", type = "Text", cellIndex = 1 }, new { key = "so_luong", label = "Số lượng", type = "Number", cellIndex = 2 } },
        };

        // The reply shows the root key lowercased, the type named Repeater and the group name
        // trimmed to Hàng.
        var field = await client.PostJson(url, Body("Hang_Hoa"));
        Assert.Equal(("hang_hoa", "Repeater", "Hàng"), (field.GetProperty("fieldKey").GetString(), field.GetProperty("fieldTypeName").GetString(), field.GetProperty("groupName").GetString()));
        var columns = JsonDocument.Parse(field.GetProperty("repeaterColumnsJson").GetString()!).RootElement;
        Assert.Equal("Number", columns[1].GetProperty("type").GetString());
        // In the data row, cell 0 keeps 1 while cells 1 and 2 become root.column markers.
        Assert.Contains("1\n{hang_hoa.ten}\n{hang_hoa.so_luong}", TestDocs.Text(await Download(client, id, file)));
        var files = await client.GetJson($"/api/Templates/{id}/files");
        Assert.Equal("hang_hoa", files[0].GetProperty("fieldKeys")[0].GetString());

        // Reusing the same root key in lowercase gives 409, a hyphenated key gives 422, and a
        // table index past the single table gives 400.
        await client.PostJson(url, Body("hang_hoa"), 409);
        await client.PostJson(url, Body("hang-hoa"), 422);
        await client.PostJson(url, Body("khac", tableIndex: 3), 400);

        var second = await UploadTable(client, id);
        var convertUrl = $"/api/Templates/{id}/files/{second}/convert-all-tables-to-repeaters";
        // Converting every table in the second file makes one repeater whose column keys come from
        // the header, such as ten_hang from Tên hàng. A second run finds no table left to convert
        // and returns an empty array.
        var converted = (await client.PostJson(convertUrl, new { })).EnumerateArray().ToArray();
        var rootKey = Assert.Single(converted).GetProperty("fieldKey").GetString();
        Assert.Contains($"{{{rootKey}.ten_hang}}", TestDocs.Text(await Download(client, id, second)));
        Assert.Equal(0, (await client.PostJson(convertUrl, new { })).GetArrayLength());
    }
}
