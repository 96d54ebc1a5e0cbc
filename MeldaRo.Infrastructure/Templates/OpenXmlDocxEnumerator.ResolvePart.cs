using DocumentFormat.OpenXml.Packaging;

namespace MeldaRo.Infrastructure.Templates;

internal static partial class OpenXmlDocxEnumerator
{
    /// <summary>
    /// The part a relationship id points at, or null when the id is empty, unknown or of another
    /// part type.
    /// </summary>
    private static T? ResolvePart<T>(MainDocumentPart mainPart, string? relationshipId) where T : OpenXmlPart
    {
        if (string.IsNullOrEmpty(relationshipId)) return null;
        return mainPart.TryGetPartById(relationshipId, out var part) ? part as T : null;
    }
}
