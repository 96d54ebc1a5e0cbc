using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Security.Cryptography;

namespace MeldaRo.Infrastructure.Services.Merge;

/// <summary>
/// Collapses header/footer parts that are identical in content and in their child-part structure,
/// which a document builder creates once per appended source. Duplicates are deleted from the package
/// and every header/footer reference in the body is re-pointed at the surviving part.
/// </summary>
public static class HeaderFooterPartDeduplicator
{
    public static void Deduplicate(WordprocessingDocument document)
    {
        var mainPart = document.MainDocumentPart;
        var body = mainPart?.Document?.Body;
        // Without a main part or body there are no header or footer references to rewrite.
        if (mainPart is null || body is null) return;

        // Headers and footers are collapsed separately, so an id never remaps across the two
        // kinds.
        var headerIdRemap = CollapseDuplicateParts(mainPart, [.. mainPart.HeaderParts.Cast<OpenXmlPart>()]);
        var footerIdRemap = CollapseDuplicateParts(mainPart, [.. mainPart.FooterParts.Cast<OpenXmlPart>()]);
        // Nothing was removed: the package is left as is and Save is skipped.
        if (headerIdRemap.Count == 0 && footerIdRemap.Count == 0) return;

        foreach (var headerReference in body.Descendants<HeaderReference>())
        {
            var id = headerReference.Id?.Value;
            if (id != null && headerIdRemap.TryGetValue(id, out var remapped))
                headerReference.Id = remapped;
        }

        foreach (var footerReference in body.Descendants<FooterReference>())
        {
            var id = footerReference.Id?.Value;
            if (id != null && footerIdRemap.TryGetValue(id, out var remapped))
                footerReference.Id = remapped;
        }

        mainPart.Document.Save();
    }

    // Returns old-relationship-id → surviving-relationship-id for every duplicate part removed, and
    // deletes the removed parts from the package outright.
    private static Dictionary<string, string> CollapseDuplicateParts(MainDocumentPart mainPart, IReadOnlyList<OpenXmlPart> parts)
    {
        var fingerprintToSurvivingId = new Dictionary<string, string>(StringComparer.Ordinal);
        var idRemap = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in parts)
        {
            // A fresh visited set for each top-level part, so children shared between parts are
            // fingerprinted again for each one.
            var fingerprint = ComputePartFingerprint(part, new());
            var relationshipId = mainPart.GetIdOfPart(part);
            // The first part with a given fingerprint survives; later identical ones map to its
            // id. Which one survives follows the part enumeration order.
            if (!fingerprintToSurvivingId.TryGetValue(fingerprint, out var surviving))
            {
                fingerprintToSurvivingId[fingerprint] = relationshipId;
                continue;
            }

            idRemap[relationshipId] = surviving;
            // The id is recorded before the part is deleted; body references are rewritten
            // afterwards in Deduplicate.
            mainPart.DeletePart(part);
        }
        return idRemap;
    }

    private static string ComputePartFingerprint(OpenXmlPart part, HashSet<string> visitedUris)
    {
        // A revisited part contributes an empty string instead of recursing forever through a
        // cycle.
        if (!visitedUris.Add(part.Uri.ToString())) return string.Empty; // cycle guard

        var contentHash = Sha256Hex(ReadPartBytes(part));
        // Entries pair relationship id and type with child fingerprint and are sorted, so
        // relationship order does not affect the result, but which child an id the XML names
        // points at does.
        var childStructure = part.Parts
            .Select(p => p.RelationshipId + "=" + p.OpenXmlPart.RelationshipType + ":" + ComputePartFingerprint(p.OpenXmlPart, visitedUris))
            .OrderBy(s => s, StringComparer.Ordinal);
        return contentHash + "|" + string.Join("|", childStructure);
    }

    private static byte[] ReadPartBytes(OpenXmlPart part)
    {
        using var stream = part.GetStream(FileMode.Open, FileAccess.Read);
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    private static string Sha256Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
}
