/*
 * Renders DOCX bytes to PDF bytes by loading them into a fresh rich-edit server and exporting to a
 * memory stream; null or empty input raises ArgumentException before any rendering starts.
 */
using DevExpress.XtraRichEdit;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Infrastructure.Services.Pdf;

public class DevExpressPdfConverter : IPdfConverter
{
    /// <summary>
    /// Renders docx → PDF via DevExpress.XtraRichEdit.RichEditDocumentServer, using a
    /// fresh server instance per call.
    /// </summary>
    public byte[] ConvertToPdf(byte[] docxBytes)
    {
        if (docxBytes is null || docxBytes.Length == 0)
            throw new ArgumentException("Empty docx input.", nameof(docxBytes));

        using var server = new RichEditDocumentServer();
        server.LoadDocument(docxBytes, DevExpress.XtraRichEdit.DocumentFormat.OpenXml);

        using var ms = new MemoryStream();
        server.ExportToPdf(ms);
        return ms.ToArray();
    }
}
