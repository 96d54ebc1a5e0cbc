/*
 * Merges several DOCX byte arrays into one document in list order. It then opens the merged
 * package again to collapse the duplicate header and footer parts the merge leaves behind, and
 * returns the edited bytes.
 */
using Clippit;
using Clippit.Word;
using DocumentFormat.OpenXml.Packaging;
using MeldaRo.Domain.Interfaces.Services;

namespace MeldaRo.Infrastructure.Services.Merge;

public class OpenXmlPowerToolsDocumentCombiner : IDocumentCombiner
{
    public byte[] Combine(IReadOnlyList<byte[]> parts)
    {
        if (parts is null || parts.Count == 0)
            throw new ArgumentException("At least one part is required.", nameof(parts));

        var sources = new List<ISource>(parts.Count);
        // Each source gets a distinct placeholder name built from its index, and the same true
        // flag is passed to every Source.
        for (int i = 0; i < parts.Count; i++)
            sources.Add(new Source(new WmlDocument($"part{i}.docx", parts[i]), true));

        var built = DocumentBuilder.BuildDocument(sources);
        return DeduplicateHeaderFooterParts(built.DocumentByteArray);
    }

    // Copies the bytes into an expandable stream so the package can be opened for editing.
    private static byte[] DeduplicateHeaderFooterParts(byte[] documentBytes)
    {
        using var stream = new MemoryStream();
        stream.Write(documentBytes, 0, documentBytes.Length);
        // The document is disposed before ToArray runs, so its saved changes are written into the
        // stream first.
        using (var document = WordprocessingDocument.Open(stream, isEditable: true))
            HeaderFooterPartDeduplicator.Deduplicate(document);
        return stream.ToArray();
    }
}
