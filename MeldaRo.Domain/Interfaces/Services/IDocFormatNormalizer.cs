namespace MeldaRo.Domain.Interfaces.Services;

/// <summary>
/// Normalizes a template upload document into the `.docx` format.
/// </summary>
public interface IDocFormatNormalizer
{
    /// <summary>
    /// Returns docx bytes for the given input document.
    /// </summary>
    DocNormalizeResult EnsureDocx(byte[] input);
}
