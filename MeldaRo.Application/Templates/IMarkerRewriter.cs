namespace MeldaRo.Application.Templates;

/// <summary>
/// Edits a template .docx in place of the preview: markers, text and formatting. Paragraph and
/// table indexes follow the document's stories (body, headers, footers) in order. The stream
/// methods read the whole input and write the rewritten document to the output only on success.
/// </summary>
public interface IMarkerRewriter
{
    void InsertMarker(Stream input, Stream output, int paragraphIndex, int charOffset, int length, string fieldKey, string? selectedText = null);

    void ReplaceText(Stream input, Stream output, int paragraphIndex, int charOffset, int length, string selectedText, string newText);

    void ApplyFormatting(
        Stream input, Stream output, int paragraphIndex, int charOffset, int length, string? selectedText,
        bool? toggleBold, bool? toggleItalic, bool? toggleUnderline, string? textColor, string? highlightColor);

    void RenameMarkerKey(string path, string oldKey, string newKey);

    bool RemoveMarker(string path, string key, bool removeRepeaterTable);

    void InsertDottedMarkers(Stream input, Stream output, int tableIndex, int dataRowIndex, string rootKey,
        IReadOnlyList<(int CellIndex, string ColumnKey)> cells);
}
