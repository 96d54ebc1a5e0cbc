/*
 * Body to create a document from a template with a name.
 */
namespace MeldaRo.Application.DTOs.Documents;

public class CreateDocumentDto
{
    public Guid TemplatePackageId { get; set; }
    public string Name { get; set; } = string.Empty;
}
