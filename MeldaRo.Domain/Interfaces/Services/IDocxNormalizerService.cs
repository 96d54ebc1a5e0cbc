/*
 * Applies raw-to-key mappings to a docx, returning the new bytes and a report that flags each
 * mapping as applied or not.
 */
namespace MeldaRo.Domain.Interfaces.Services;

public interface IDocxNormalizerService
{
    Task<(byte[] bytes, List<(string OldRaw, string NewKey, bool Applied)> report)>
        CoalesceAndReplaceAsync(Stream docxStream, IReadOnlyList<(string OldRaw, string NewKey)> mappings);
}
