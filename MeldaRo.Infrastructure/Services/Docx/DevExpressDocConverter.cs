/*
 * Normalizes an uploaded Word document to DOCX. The format is detected from the leading signature
 * bytes rather than a file name. DOCX bytes are returned as they are, DOC or RTF bytes are loaded
 * into a per-call rich-edit server and re-saved as OpenXML, and anything else is rejected with a
 * DomainException. Load or save failures are rewrapped as DomainException too, so callers get one
 * exception type for unreadable content, while null or empty input raises ArgumentException.
 */
using DevExpress.XtraRichEdit;
using MeldaRo.Domain.Exceptions;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Infrastructure.Services.Docx;

// DOC/RTF → DOCX via DevExpress RichEditDocumentServer; DOCX input is passed through unchanged.
// Format is sniffed from content bytes (extension-free).
public class DevExpressDocConverter : IDocFormatNormalizer
{
    public DocNormalizeResult EnsureDocx(byte[] input)
    {
        if (input is null || input.Length == 0)
            throw new ArgumentException("Empty document input.", nameof(input));

        var kind = Sniff(input);
        // The passthrough hands back the same input array, not a new one, with WasConverted set to
        // false.
        if (kind == SourceKind.OpenXml)
            return new DocNormalizeResult(input, WasConverted: false, SourceFormat: "docx");

        if (kind == SourceKind.Unknown)
            throw new DomainException("Định dạng file không được hỗ trợ. Chỉ nhận .docx, .doc hoặc .rtf.");

        // Only Doc and Rtf can reach this point, so any kind that is not Rtf is loaded as Doc.
        var format = kind == SourceKind.Rtf ? DevExpress.XtraRichEdit.DocumentFormat.Rtf : DevExpress.XtraRichEdit.DocumentFormat.Doc;
        try
        {
            using var server = new RichEditDocumentServer();
            server.LoadDocument(input, format);

            using var output = new MemoryStream();
            server.SaveDocument(output, DevExpress.XtraRichEdit.DocumentFormat.OpenXml);

            return new DocNormalizeResult(
                output.ToArray(),
                WasConverted: true,
                SourceFormat: kind == SourceKind.Rtf ? "rtf" : "doc");
        }
        catch (Exception ex) when (ex is not DomainException)
        {
            // Encrypted/password-protected or corrupt legacy input — surface a clean user-facing error.
            throw new DomainException(
                "Không đọc được file (có thể đã đặt mật khẩu/bảo vệ hoặc bị hỏng). Hãy gỡ bảo vệ rồi tải lại.", ex);
        }
    }

    private enum SourceKind { OpenXml, Doc, Rtf, Unknown }

    /// <summary>
    /// Signatures are tested in a fixed order and the first match wins; input shorter than a
    /// signature just fails that test instead of throwing.
    /// </summary>
    private static SourceKind Sniff(byte[] b)
    {
        // OOXML (zip/pk)
        if (StartsWith(b, 0x50, 0x4B, 0x03, 0x04)) return SourceKind.OpenXml;
        // CFB (OLE Compound File — legacy OLE storage: doc, xls, ppt)
        if (StartsWith(b, 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1)) return SourceKind.Doc;
        // RTF — "{\rtf"
        if (StartsWith(b, 0x7B, 0x5C, 0x72, 0x74, 0x66)) return SourceKind.Rtf;
        return SourceKind.Unknown;
    }

    private static bool StartsWith(byte[] b, params byte[] sig)
    {
        if (b.Length < sig.Length) return false;
        for (int i = 0; i < sig.Length; i++) if (b[i] != sig[i]) return false;
        return true;
    }
}
