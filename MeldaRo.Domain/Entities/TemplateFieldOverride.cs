using MeldaRo.Domain.Common;
using MeldaRo.Domain.Enums;

namespace MeldaRo.Domain.Entities;

/// <summary>
/// User edits layered over an extracted TemplateField. A null member means that the extracted value
/// applies.
/// </summary>
public class TemplateFieldOverride : BaseEntity
{
    public Guid TemplateFieldId { get; set; }
    public string? CustomLabel { get; set; }

    /// <summary>
    /// User type override on top of the extracted markerKind (placeholder /
    /// validation / repeater / link). Null = editor falls back to the
    /// extracted <see cref="TemplateField.MarkerKind"/> (Text unless it's a
    /// repeater). Value = an editor override that wins over the extracted
    /// markerKind (lets the user pick Arr).
    /// </summary>
    public FieldType? CustomType { get; set; }

    /// <summary>
    /// IsRequired and SortOrder are nullable, so "not overridden" differs from false or 0.
    /// </summary>
    public bool? IsRequired { get; set; }
    public string? HelpText { get; set; }
    public int? SortOrder { get; set; }

    /// <summary>
    /// The field this override belongs to.
    /// </summary>
    public TemplateField TemplateField { get; set; } = null!;
}
