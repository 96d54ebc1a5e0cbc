namespace MeldaRo.Application.Templates;

public interface ITemplatePreviewRenderer
{
    /// <summary>A whole HTML document of the .docx, markers and highlights marked.</summary>
    string RenderHtml(Stream docxStream);

    int CountRepeatableTableCandidates(Stream docxStream);
}
