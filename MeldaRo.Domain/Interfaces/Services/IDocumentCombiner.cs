/*
 * Combines a list of documents, each given as bytes, into a single byte array.
 */
namespace MeldaRo.Domain.Interfaces.Services;

public interface IDocumentCombiner
{
    byte[] Combine(IReadOnlyList<byte[]> parts);
}
