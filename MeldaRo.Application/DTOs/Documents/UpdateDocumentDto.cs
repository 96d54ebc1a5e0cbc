namespace MeldaRo.Application.DTOs.Documents;

/// <summary>
/// A null name leaves the document's name unchanged.
/// </summary>
public class UpdateDocumentDto
{
    public string? Name { get; set; }
}
