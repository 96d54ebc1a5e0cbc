namespace MeldaRo.Domain.Interfaces.Services;

public interface IDocxNormalizerService
{
    /// <summary>
    /// Report lists each mapping with whether it was applied.
    /// </summary>
    Task<(byte[] bytes, List<(string Oldkey, string Newkey, bool Applied)> report)>
        CoalesceAndReplaceAsync(Stream docxStream, IReadOnlyList<(string Oldraw, string Newkey)> mappings);
}
