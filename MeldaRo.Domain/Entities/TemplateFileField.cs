/*
 * Links one template file to one template field, each side held by id and navigation.
 */
using MeldaRo.Domain.Common;

namespace MeldaRo.Domain.Entities;

public class TemplateFileField : BaseEntity
{
    public Guid TemplateFileId { get; set; }
    public Guid TemplateFieldId { get; set; }

    public TemplateFile TemplateFile { get; set; } = null!;
    public TemplateField TemplateField { get; set; } = null!;
}
