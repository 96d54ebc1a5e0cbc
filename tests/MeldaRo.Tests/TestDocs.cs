using System.Net.Http.Headers;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace MeldaRo.Tests;

/// <summary>
/// Word documents built in the tests, and the multipart bodies that carry them.
/// </summary>
public static class TestDocs
{
    /// <summary>A .docx with one paragraph per line; rows add a table (first row the header).</summary>
    public static byte[] Docx(string[] paragraphs, string[][]? tableRows = null)
    {
        var body = new Body(paragraphs.Select(Paragraph));
        if (tableRows is not null)
        {
            var table = new Table(new TableProperties(new TableBorders(new InsideHorizontalBorder { Val = BorderValues.Single })));
            table.Append(tableRows.Select(r => new TableRow(r.Select(c => new TableCell(Paragraph(c))))));
            body.Append(table);
        }
        return Docx(body);
    }

    /// <summary>A .docx with this body, and this header when one is given.</summary>
    public static byte[] Docx(Body body, Header? header = null)
    {
        using var ms = new MemoryStream();
        using (var doc = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document))
        {
            var main = doc.AddMainDocumentPart();
            var section = new SectionProperties();
            if (header is not null)
            {
                var part = main.AddNewPart<HeaderPart>();
                part.Header = header;
                section.Append(new HeaderReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(part) });
            }
            body.Append(section);
            main.Document = new Document(body);
        }
        return ms.ToArray();
    }

    public static Paragraph Paragraph(string text)
        => new(new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve }));

    public static Run Run(string text, params OpenXmlElement[] properties)
        => new(new RunProperties(properties), new Text(text) { Space = SpaceProcessingModeValues.Preserve });

    /// <summary>All paragraph texts of a .docx, body first.</summary>
    public static string Text(byte[] docx)
    {
        using var doc = WordprocessingDocument.Open(new MemoryStream(docx), false);
        return string.Join("\n", doc.MainDocumentPart!.Document.Body!.Descendants<Paragraph>().Select(p => p.InnerText));
    }

    public static MultipartFormDataContent Form(byte[] content, string fileName, string field = "file")
    {
        var file = new ByteArrayContent(content);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return new MultipartFormDataContent { { file, field, fileName } };
    }

    /// <summary>Uploads a .docx with these paragraphs; returns the new file's id.</summary>
    public static Task<string> Upload(HttpClient client, string templateId, params string[] paragraphs)
        => Upload(client, templateId, Docx(paragraphs));

    public static async Task<string> Upload(HttpClient client, string templateId, byte[] docx)
    {
        var response = await client.PostAsync($"/api/Templates/{templateId}/files/upload", Form(docx, "mau.docx"));
        Assert.Equal(201, (int)response.StatusCode);
        return (await response.Json()).GetProperty("id").GetString()!;
    }
}
