/*
 * One stored field value of a document, with its field's key and default label.
 */
namespace MeldaRo.Application.DTOs.Documents;

public class DocumentFieldValueDto
{
    public Guid Id { get; set; }
    public Guid TemplateFieldId { get; set; }
    public string FieldKey { get; set; } = string.Empty;
    public string DefaultLabel { get; set; } = string.Empty;
    /// <summary>The stored value as raw JSON.</summary>
    public string ValueJson { get; set; } = "null";
}
