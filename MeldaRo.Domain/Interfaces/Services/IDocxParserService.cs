/*
 * Reads markers, highlighted or colored fields, repeater tables, candidates and full text from
 * docx streams. Its path-based methods work on stored files, including rewriting highlights,
 * renaming keys, backing up an original and promoting candidates.
 */
namespace MeldaRo.Domain.Interfaces.Services;

public interface IDocxParserService
{
    List<DocxMarker> ParseMarkers(Stream stream);
    List<DocxMarker> ParseHighlightedFields(Stream stream);
    /// <summary>
    /// takenKeys passes in the keys already in use while repeater tables are detected.
    /// </summary>
    IReadOnlyList<DetectedRepeaterTable> DetectRepeaterTables(Stream stream, ISet<string> takenKeys);
    List<DocxMarker> ParseColoredTextFields(Stream stream);
    string ExtractFullText(Stream docxStream);
    void RewriteHighlightsToMarkers(string path);
    void RenameMarkerKey(string path, string oldKey, string newKey);
    List<DocxCandidate> ParseCandidates(Stream stream);
    string BackupOriginal(string sourcePath, Guid templateId, Guid fileId);
    /// <summary>
    /// Returns an int from applying the list of promotions to the file at the given path.
    /// </summary>
    int PromoteCandidates(string path, IReadOnlyList<CandidatePromotion> promotions);
}
