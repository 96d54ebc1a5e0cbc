/*
 * Merges values into a docx template stream, combines document byte arrays, and converts docx
 * bytes to PDF.
 */
namespace MeldaRo.Domain.Interfaces.Services;

public interface IDocxMergeService
{
    /// <param name="highlightLabelValues">Values keyed by highlight label.</param>
    byte[] Merge(Stream templateStream, Dictionary<string, object?> values,
        IReadOnlyDictionary<string, object?>? highlightLabelValues = null);
    byte[] CombineDocuments(IReadOnlyList<byte[]> parts);
    byte[] ConvertToPdf(byte[] docxBytes);
}
