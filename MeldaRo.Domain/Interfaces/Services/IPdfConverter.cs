/*
 * Turns docx bytes into PDF bytes, working with byte arrays only.
 */
namespace MeldaRo.Domain.Interfaces.Services;

public interface IPdfConverter
{
    byte[] ConvertToPdf(byte[] docxBytes);
}
