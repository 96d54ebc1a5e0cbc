/*
 * Exercises the template file routes: uploading docx, rtf and zip files, then replacing,
 * downloading, previewing as HTML, zipping, reordering and deleting them. TemplateFilesFactory
 * sets FileStorage:MaxZipEntries to 3 for this class, so the zip test can pass the limit with four
 * entries. Uploads are checked through the field keys they create, and FieldKeys sorts these so
 * the asserts do not depend on field order.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace MeldaRo.Tests;

public class TemplateFilesFactory : ApiFactory
{
    /// <summary>
    /// Three entries is exactly what the first archive in the zip test holds, and its second
    /// archive has four.
    /// </summary>
    protected override IDictionary<string, string?> Settings => new Dictionary<string, string?>
    {
        ["FileStorage:MaxZipEntries"] = "3",
    };
}

public class TemplateFilesTests : IClassFixture<TemplateFilesFactory>
{
    private readonly TemplateFilesFactory _factory;

    public TemplateFilesTests(TemplateFilesFactory factory) => _factory = factory;

    private static async Task<string> NewTemplate(HttpClient client)
        => (await client.PostJson("/api/Templates", new { name = "Hồ sơ" }, 201)).GetProperty("id").GetString()!;

    private static async Task<string[]> FieldKeys(HttpClient client, string templateId)
        => (await client.GetJson($"/api/Templates/{templateId}/fields")).EnumerateArray()
            .Select(f => f.GetProperty("fieldKey").GetString()!).Order().ToArray();

    [Fact]
    public async Task Upload_turns_markers_into_fields_and_converts_rtf()
    {
        var client = await _factory.NewUserAsync();
        var other = await _factory.NewUserAsync();
        var id = await NewTemplate(client);

        await TestDocs.Upload(client, id, "Họ tên: {ho_ten}", "Ngày sinh: {ngay_sinh}");
        Assert.Equal(["ho_ten", "ngay_sinh"], await FieldKeys(client, id));

        // The RTF writes its braces as the escapes {\{} and {\}}. After conversion, the downloaded
        // text must hold the marker {noi_sinh}.
        var rtf = Encoding.ASCII.GetBytes(@"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0 Noi sinh: {\{}noi_sinh{\}}\par Xong\par}");
        var rtfUpload = await client.PostAsync($"/api/Templates/{id}/files/upload", TestDocs.Form(rtf, "cu.rtf"));
        Assert.Equal(201, (int)rtfUpload.StatusCode);
        var rtfFile = (await rtfUpload.Json()).GetProperty("id").GetString();
        var stored = await client.GetByteArrayAsync($"/api/Templates/{id}/files/{rtfFile}/download");
        Assert.Contains("Noi sinh: {noi_sinh}", TestDocs.Text(stored));

        var files = await client.GetJson($"/api/Templates/{id}/files");
        // There are two files at this point: the first docx and the converted rtf.
        Assert.Equal(2, files.GetArrayLength());

        // A highlighted label in a header table becomes a field and its marker.
        var header = new Header(new Table(new TableRow(new TableCell(new Paragraph(
            TestDocs.Run("Số: "), TestDocs.Run("123", new Highlight { Val = HighlightColorValues.Yellow }))))), new Paragraph());
        var headed = await TestDocs.Upload(client, id, TestDocs.Docx(new Body(TestDocs.Paragraph("Hồ sơ")), header));
        Assert.Contains("so", await FieldKeys(client, id));
        // The check opens the downloaded package and reads the header part, because the body holds
        // only Hồ sơ.
        using (var doc = WordprocessingDocument.Open(new MemoryStream(await client.GetByteArrayAsync($"/api/Templates/{id}/files/{headed}/download")), false))
            Assert.Equal("Số: {so}", doc.MainDocumentPart!.HeaderParts.Single().Header.Descendants<Paragraph>().First().InnerText);

        // A .txt upload gives 422, and uploading to another user's template gives 404.
        var txt = await client.PostAsync($"/api/Templates/{id}/files/upload", TestDocs.Form("x"u8.ToArray(), "a.txt"));
        Assert.Equal(422, (int)txt.StatusCode);
        var foreign = await other.PostAsync($"/api/Templates/{id}/files/upload", TestDocs.Form(TestDocs.Docx(["x"]), "a.docx"));
        Assert.Equal(404, (int)foreign.StatusCode);
    }

    [Fact]
    public async Task Files_are_replaced_downloaded_previewed_zipped_reordered_and_deleted()
    {
        var client = await _factory.NewUserAsync();
        var id = await NewTemplate(client);
        var first = await TestDocs.Upload(client, id, "Họ tên: {ho_ten}");
        var second = await TestDocs.Upload(client, id, "Địa chỉ: {dia_chi}");

        // The reply to a replacement lists only the new content's keys, so ho_ten from the old
        // content is not among them.
        var replaced = await client.PostAsync($"/api/Templates/{id}/files/{first}/replace",
            TestDocs.Form(TestDocs.Docx(["Số điện thoại: {so_dien_thoai}"]), "moi.docx"));
        Assert.Equal(200, (int)replaced.StatusCode);
        Assert.Equal(["so_dien_thoai"], (await replaced.Json()).GetProperty("fieldKeys").EnumerateArray().Select(k => k.GetString()));
        // A refused replacement leaves the stored file as it was.
        var junk = await client.PostAsync($"/api/Templates/{id}/files/{first}/replace", TestDocs.Form("junk"u8.ToArray(), "junk.docx"));
        Assert.Equal(400, (int)junk.StatusCode);

        var downloaded = await client.GetByteArrayAsync($"/api/Templates/{id}/files/{first}/download");
        Assert.Contains("{so_dien_thoai}", TestDocs.Text(downloaded));

        // The preview HTML must contain the document text and the sf-marker string.
        var html = await client.GetStringAsync($"/api/Templates/{id}/files/{first}/preview-html");
        Assert.Contains("Số điện thoại", html);
        Assert.Contains("sf-marker", html);

        // The zip lists files in upload order because reordering comes later. The replaced file
        // appears as moi.docx, the name of its replacement upload.
        using (var zip = new ZipArchive(new MemoryStream(await client.GetByteArrayAsync($"/api/Templates/{id}/download-zip"))))
            Assert.Equal(["moi.docx", "mau.docx"], zip.Entries.Select(e => e.FullName));

        // Reorder returns 204, and the file list must then come back in the posted order.
        var reorder = await client.PostAsJsonAsync($"/api/Templates/{id}/files/reorder", new { fileIds = new[] { second, first } });
        Assert.Equal(204, (int)reorder.StatusCode);
        var order = (await client.GetJson($"/api/Templates/{id}/files")).EnumerateArray().Select(f => f.GetProperty("id").GetString());
        Assert.Equal([second, first], order);

        Assert.Equal(204, (int)(await client.DeleteAsync($"/api/Templates/{id}/files/{second}")).StatusCode);
        Assert.Single((await client.GetJson($"/api/Templates/{id}/files")).EnumerateArray());
    }

    [Fact]
    public async Task Upload_zip_takes_its_word_files_within_the_entry_limit()
    {
        var client = await _factory.NewUserAsync();
        var id = await NewTemplate(client);

        // The archive holds a docx in a subfolder, one at the root and a __MACOSX entry. Three
        // entries fit the limit of 3, only the two docx files are taken with their paths inside
        // the zip, and their markers become fields.
        var ok = await client.PostAsync($"/api/Templates/{id}/files/upload-zip", TestDocs.Form(Zip(
            ("a/mot.docx", TestDocs.Docx(["{mot}"])), ("hai.docx", TestDocs.Docx(["{hai}"])), ("__MACOSX/a/._mot.docx", [1])), "goi.zip"));
        Assert.Equal(201, (int)ok.StatusCode);
        Assert.Equal(["a/mot.docx", "hai.docx"], (await ok.Json()).EnumerateArray().Select(f => f.GetProperty("relativePath").GetString()));
        Assert.Equal(["hai", "mot"], await FieldKeys(client, id));

        // Four entries exceed the limit and give 422, and so does a body that is not a zip.
        var tooMany = Zip(Enumerable.Range(0, 4).Select(i => ($"f{i}.docx", TestDocs.Docx(["x"]))).ToArray());
        Assert.Equal(422, (int)(await client.PostAsync($"/api/Templates/{id}/files/upload-zip", TestDocs.Form(tooMany, "lon.zip"))).StatusCode);
        Assert.Equal(422, (int)(await client.PostAsync($"/api/Templates/{id}/files/upload-zip", TestDocs.Form("not a zip"u8.ToArray(), "x.zip"))).StatusCode);
    }

    /// <summary>
    /// Builds an in-memory zip from name and content pairs. leaveOpen keeps the MemoryStream usable
    /// after the archive is disposed, and disposing the archive is what writes its central
    /// directory, so ToArray must come after the using block.
    /// </summary>
    private static byte[] Zip(params (string Name, byte[] Content)[] entries)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, content) in entries)
                using (var s = zip.CreateEntry(name).Open())
                    s.Write(content);
        return ms.ToArray();
    }
}
