/*
 * Joins a document package to a template field, holding the value filled in for it.
 */
using MeldaRo.Domain.Common;

namespace MeldaRo.Domain.Entities;

public class DocumentFieldValue : BaseEntity
{
    public Guid DocumentPackageId { get; set; }
    public Guid TemplateFieldId { get; set; }
    /// <summary>
    /// Defaults to the JSON literal null.
    /// </summary>
    public string ValueJson { get; set; } = "null";

    // Navigation properties
    public DocumentPackage DocumentPackage { get; set; } = null!;
    public TemplateField TemplateField { get; set; } = null!;
}
