namespace MeldaRo.Domain.Interfaces.Services;

/// <summary>
/// Outcome of normalizing an uploaded .doc / .docx / .rtf input. When
/// WasConverted is true, DocxBytes holds the newly-generated OOXML output;
/// otherwise it is the caller's original input bytes returned unchanged.
/// </summary>
public readonly record struct DocNormalizeResult(byte[] DocxBytes, bool WasConverted, string SourceFormat);
