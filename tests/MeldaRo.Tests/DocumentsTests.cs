/*
 * Tests the document workflow over HTTP. Templates are built from generated Word files with text,
 * date and repeater markers, and documents are created from them. The tests save field values and
 * export documents as docx, pdf, one merged file or selected files. They also cover serving,
 * zipping and deleting outputs, quota and export-credit refusals, and bulk creation from the
 * template's Excel workbook. The helpers create templates and documents through the API.
 * UpdateUser opens a service scope and edits a user row directly so that the next request sees
 * changed limits. Each test registers its own user, so data on the shared host does not mix.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Enums;
using MeldaRo.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace MeldaRo.Tests;

public class DocumentsTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public DocumentsTests(ApiFactory factory) => _factory = factory;

    /// <summary>A template with a text, a date and a repeater field (table row) in one file.</summary>
    private static async Task<(string Template, string File)> ContractTemplate(HttpClient client)
    {
        // The response of the template-creation POST supplies the id used for the upload.
        var id = (await client.PostJson("/api/Templates", new { name = "Hợp đồng" }, 201)).GetProperty("id").GetString()!;
        // "{ho_ten}" is a plain field and "{date:ngay}" a date field keyed "ngay". The table row
        // with "{hang.ten}" and "{hang.sl}" defines repeater "hang" with columns "ten" and "sl",
        // which the Excel test later sees as headers and a sheet.
        var docx = TestDocs.Docx(["Họ tên: {ho_ten}", "Ngày ký: {date:ngay}"], [["Tên", "SL"], ["{hang.ten}", "{hang.sl}"]]);
        var upload = await client.PostAsync($"/api/Templates/{id}/files/upload", TestDocs.Form(docx, "hd.docx"));
        Assert.Equal(201, (int)upload.StatusCode);
        // Returns the template id and the uploaded file's id.
        return (id, (await upload.Json()).GetProperty("id").GetString()!);
    }

    private static async Task<string> NewDocument(HttpClient client, string templateId, string name = "HĐ")
        => (await client.PostJson("/api/Documents", new { templatePackageId = templateId, name }, 201)).GetProperty("id").GetString()!;

    /// <summary>
    /// Sends an empty object when no options are given. It returns the raw response so callers can
    /// check failing statuses.
    /// </summary>
    private static Task<HttpResponseMessage> Export(HttpClient client, string documentId, object? body = null)
        => client.PostAsJsonAsync($"/api/Documents/{documentId}/export", body ?? new { });

    private static async Task<JsonElement[]> Outputs(HttpClient client, string documentId)
        => (await client.GetJson($"/api/Documents/{documentId}/outputs")).EnumerateArray().ToArray();

    private static async Task<byte[]> OutputFile(HttpClient client, JsonElement output)
        => await client.GetByteArrayAsync("/api/files/" + output.GetProperty("outputFileRef").GetString());

    private async Task UpdateUser(string email, Action<User> change)
    {
        // A fresh scope is opened, and its context is disposed after saving, so the change is
        // visible to the host's next request.
        using var scope = _factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IPaymentDbContext>();
        change(await db.Users.SingleAsync(u => u.Email == email));
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task Documents_are_created_renamed_listed_fetched_and_deleted()
    {
        var email = $"d{Guid.NewGuid():N}@test.local";
        var client = await _factory.NewUserAsync(email);
        var other = await _factory.NewUserAsync();
        var (template, _) = await ContractTemplate(client);
        var (secondTemplate, _) = await ContractTemplate(client);

        var id = await NewDocument(client, template);
        // Another user gets 404 for a template they don't own.
        await other.PostJson("/api/Documents", new { templatePackageId = template, name = "X" }, 404);
        var second = await NewDocument(client, secondTemplate);

        var renamed = await (await client.PatchAsJsonAsync($"/api/Documents/{id}", new { name = "HĐ Bình" })).Json();
        Assert.Equal("HĐ Bình", renamed.GetProperty("name").GetString());
        // Filtering by template gives a total of 1 because the second document uses the other
        // template. Without the filter, 2 documents at limit 1 give 2 pages.
        var page = await client.GetJson($"/api/Documents?page=1&limit=1&templateId={template}");
        Assert.Equal(1, page.GetProperty("totalCount").GetInt32());
        Assert.Equal(id, page.GetProperty("items")[0].GetProperty("id").GetString());
        Assert.Equal(2, (await client.GetJson("/api/Documents?limit=1")).GetProperty("totalPages").GetInt32());
        Assert.Equal("HĐ Bình", (await client.GetJson($"/api/Documents/{id}")).GetProperty("name").GetString());
        Assert.Equal(404, (int)(await other.GetAsync($"/api/Documents/{id}")).StatusCode);

        // With a maximum of 2 and two documents already present, a third is refused with 402 and
        // code "document_quota".
        await UpdateUser(email, u => u.QuotaDocumentsMax = 2);
        var full = await client.PostJson("/api/Documents", new { templatePackageId = template, name = "Y" }, 402);
        Assert.Equal("document_quota", full.GetProperty("code").GetString());

        Assert.Equal(204, (int)(await client.DeleteAsync($"/api/Documents/{id}")).StatusCode);
        Assert.Equal(404, (int)(await client.GetAsync($"/api/Documents/{id}")).StatusCode);
        // One real id and one random id give a deleted count of 1, so unknown ids are skipped
        // without failing the call.
        var bulk = await client.PostJson("/api/Documents/bulk-delete", new { ids = new[] { second, Guid.NewGuid().ToString() } });
        Assert.Equal(1, bulk.GetProperty("deleted").GetInt32());
        Assert.Equal(0, (await client.GetJson("/api/Documents")).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Saved_values_are_merged_into_the_exported_docx()
    {
        var client = await _factory.NewUserAsync();
        var (template, _) = await ContractTemplate(client);
        var id = await NewDocument(client, template);

        // "HO_TEN" matches field "ho_ten" regardless of case. The repeater takes an array of
        // objects keyed by column.
        var saved = await client.PutAsJsonAsync($"/api/Documents/{id}/field-values", new
        {
            fieldValues = new Dictionary<string, object>
            {
                ["HO_TEN"] = "Nguyễn An", ["ngay"] = "2024-05-01",
                ["hang"] = new[] { new { ten = "Bút", sl = "3" }, new { ten = "Vở", sl = "5" } },
            },
        });
        Assert.Equal(200, (int)saved.StatusCode);
        // The reply lists three values, one per field, with the two repeater rows counted under
        // one field.
        Assert.Equal(3, (await saved.Json()).GetProperty("fieldValues").GetArrayLength());
        // A key with no matching field makes the request fail with 422.
        var unknown = await client.PutAsJsonAsync($"/api/Documents/{id}/field-values", new { fieldValues = new { khong_co = "x" } });
        Assert.Equal(422, (int)unknown.StatusCode);

        // The export runs within the request: the returned job is already Completed.
        var job = await (await Export(client, id)).Json();
        Assert.Equal("Completed", job.GetProperty("status").GetString());
        var text = TestDocs.Text(await OutputFile(client, Assert.Single(await Outputs(client, id))));
        Assert.Contains("Họ tên: Nguyễn An", text);
        Assert.Contains("Ngày ký: 2024-05-01", text);
        // Both items appear in order, so the single template row became one row per item.
        Assert.Contains("Bút\n3\nVở\n5", text);
        Assert.Equal(1, (await client.GetJson($"/api/Documents/{id}")).GetProperty("latestExportVersion").GetInt32());
    }

    [Fact]
    public async Task Export_writes_pdf_merged_and_selected_outputs()
    {
        var client = await _factory.NewUserAsync();
        var (template, _) = await ContractTemplate(client);
        // The annex paragraph is split over three runs, with only the middle one bold and the
        // marker in the last run.
        var annex = await TestDocs.Upload(client, template, TestDocs.Docx(new Body(new Paragraph(
            TestDocs.Run("Phụ lục của "), TestDocs.Run("Bên A", new Bold()), TestDocs.Run(" {ho_ten}")))));
        var id = await NewDocument(client, template);

        await Export(client, id, new { format = "Pdf" });
        // The PDF output name joins the document name, "_" and the file's base name, here
        // "HĐ_hd.pdf", and its first four bytes are the PDF signature.
        var pdf = Assert.Single(await Outputs(client, id), o => o.GetProperty("outputName").GetString() == "HĐ_hd.pdf");
        Assert.Equal("%PDF"u8.ToArray(), (await OutputFile(client, pdf))[..4]);

        // Merging produces one output in version 2 that contains the annex text. It has no
        // templateFileId because it comes from more than one file.
        await Export(client, id, new { mergeIntoOne = true });
        var merged = Assert.Single(await Outputs(client, id), o => o.GetProperty("exportVersion").GetInt32() == 2);
        Assert.Contains("Phụ lục của", TestDocs.Text(await OutputFile(client, merged)));
        Assert.Equal(JsonValueKind.Null, merged.GetProperty("templateFileId").ValueKind);

        // A Selected scope listing only the annex gives version 3 a single output tied to that
        // file.
        await Export(client, id, new { scope = "Selected", fileIds = new[] { annex } });
        var selected = Assert.Single(await Outputs(client, id), o => o.GetProperty("exportVersion").GetInt32() == 3);
        Assert.Equal(annex, selected.GetProperty("templateFileId").GetString());
        // ho_ten has no value: its marker stays and the runs around it keep their formatting.
        using (var doc = WordprocessingDocument.Open(new MemoryStream(await OutputFile(client, selected)), false))
            Assert.NotNull(doc.MainDocumentPart!.Document.Descendants<Run>().Single(r => r.InnerText == "Bên A").RunProperties?.Bold);

        // The annex's stored path is looked up and its file in the web root replaced with plain
        // text. The next export then fails with 500, and the newest job for the document is
        // recorded as Failed.
        var annexRef = (await client.GetJson($"/api/Templates/{template}/files")).EnumerateArray()
            .Single(f => f.GetProperty("id").GetString() == annex).GetProperty("serverFileRef").GetString()!;
        await File.WriteAllTextAsync(Path.Combine(_factory.WebRoot, annexRef), "not a docx");
        Assert.Equal(500, (int)(await Export(client, id)).StatusCode);
        using var scope = _factory.Services.CreateScope();
        var job = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>().Jobs
            .Where(j => j.ReferenceId == Guid.Parse(id)).AsEnumerable().MaxBy(j => j.CreatedAt)!;
        Assert.Equal(JobStatus.Failed, job.Status);
    }

    [Fact]
    public async Task Outputs_are_listed_zipped_served_and_deleted_by_version()
    {
        var client = await _factory.NewUserAsync();
        var (template, _) = await ContractTemplate(client);
        var id = await NewDocument(client, template);
        await Export(client, id);
        var output = Assert.Single(await Outputs(client, id));

        // The version-1 zip holds one entry named after the output itself, not after the
        // documentName query value.
        using (var zip = new ZipArchive(new MemoryStream(await client.GetByteArrayAsync($"/api/Documents/{id}/outputs/zip?version=1&documentName=HD"))))
            Assert.Equal(["HĐ_hd.docx"], zip.Entries.Select(e => e.FullName));
        Assert.Contains("Họ tên:", TestDocs.Text(await OutputFile(client, output)));
        // Asking for a path under templates is refused with 400.
        Assert.Equal(400, (int)(await client.GetAsync("/api/files/templates/x.docx")).StatusCode);

        // Deleting version 1 removes the output record and its file, so the earlier file URL then
        // gives 404.
        var deleted = await (await client.DeleteAsync($"/api/Documents/{id}/outputs?version=1")).Json();
        Assert.Equal(1, deleted.GetProperty("deletedCount").GetInt32());
        Assert.Empty(await Outputs(client, id));
        Assert.Equal(404, (int)(await client.GetAsync("/api/files/" + output.GetProperty("outputFileRef").GetString())).StatusCode);
    }

    [Fact]
    public async Task Sixth_free_export_is_refused_and_an_unsigned_balance_change_forbidden()
    {
        var email = $"q{Guid.NewGuid():N}@test.local";
        var client = await _factory.NewUserAsync(email);
        var (template, _) = await ContractTemplate(client);
        var id = await NewDocument(client, template);

        // Five exports succeed for a new user.
        for (var i = 0; i < 5; i++)
            Assert.Equal(200, (int)(await Export(client, id)).StatusCode);
        // The sixth is refused with 402 and code "export_credits".
        var refused = await Export(client, id);
        Assert.Equal(402, (int)refused.StatusCode);
        Assert.Equal("export_credits", (await refused.Json()).GetProperty("code").GetString());

        // After the balance is changed directly in the database rather than through the
        // application, exports get 403 instead of succeeding.
        await UpdateUser(email, u => u.ExportCreditsBalance = 10);
        Assert.Equal(403, (int)(await Export(client, id)).StatusCode);
    }

    [Fact]
    public async Task Excel_template_is_filled_and_bulk_creates_documents_with_outputs()
    {
        var client = await _factory.NewUserAsync();
        var (template, _) = await ContractTemplate(client);

        using var workbook = new XLWorkbook(new MemoryStream(await client.GetByteArrayAsync($"/api/Templates/{template}/excel-template")));
        // The first sheet's headers are "DocumentName" followed by the field keys in template
        // order.
        var main = workbook.Worksheet(1);
        Assert.Equal(["DocumentName", "ho_ten", "ngay"], main.Row(1).CellsUsed().Select(c => c.GetString()));
        main.Cell(2, 1).Value = "HĐ An";
        main.Cell(2, 2).Value = "An";
        main.Cell(2, 3).Value = new DateTime(2024, 6, 2);
        // The third row sets only "ho_ten" and leaves the name empty.
        main.Cell(3, 2).Value = "Bình";
        // The repeater gets its own sheet named after it, with a "Row" column and then its
        // columns. Row 2 ties the item "Bút", 3 to main-sheet row 2, which is the document "HĐ
        // An".
        var items = workbook.Worksheet("hang");
        Assert.Equal(["Row", "ten", "sl"], items.Row(1).CellsUsed().Select(c => c.GetString()));
        items.Cell(2, 1).Value = 2;
        items.Cell(2, 2).Value = "Bút";
        items.Cell(2, 3).Value = 3;
        var filled = new MemoryStream();
        workbook.SaveAs(filled);

        // Both data rows become documents, and each is exported once, so latestExportVersion is 1.
        // The date cell comes out in the same year-month-day text form as a saved string.
        var result = await (await client.PostAsync($"/api/Templates/{template}/bulk-create", TestDocs.Form(filled.ToArray(), "data.xlsx"))).Json();
        Assert.Equal(2, result.GetProperty("successCount").GetInt32());
        var first = result.GetProperty("results")[0].GetProperty("documentId").GetString()!;
        var document = await client.GetJson($"/api/Documents/{first}");
        Assert.Equal("HĐ An", document.GetProperty("name").GetString());
        Assert.Equal(1, document.GetProperty("latestExportVersion").GetInt32());
        var text = TestDocs.Text(await OutputFile(client, Assert.Single(await Outputs(client, first))));
        Assert.Contains("Họ tên: An", text);
        Assert.Contains("Ngày ký: 2024-06-02", text);
        Assert.Contains("Bút\n3", text);
        // The second row has no name, so its document is named after the template with "#2".
        Assert.Equal("Hợp đồng #2", result.GetProperty("results")[1].GetProperty("documentName").GetString());

        // A .docx sent to bulk-create is refused with 400, and the error text names .xlsx.
        var notExcel = await client.PostAsync($"/api/Templates/{template}/bulk-create", TestDocs.Form(TestDocs.Docx(["x"]), "data.docx"));
        Assert.Equal(400, (int)notExcel.StatusCode);
        Assert.Contains(".xlsx", (await notExcel.Json()).GetProperty("error").GetString());
    }
}
