using MeldaRo.Domain.Common;
using MeldaRo.Domain.Enums;

namespace MeldaRo.Domain.Entities;

/// <summary>
/// One field extracted from a template package. FieldKey is the key that data values and
/// bulk-import columns are matched on.
/// </summary>
public class TemplateField : BaseEntity
{
    public Guid TemplatePackageId { get; set; }
    public string FieldKey { get; set; } = string.Empty;
    public string DefaultLabel { get; set; } = string.Empty;
    /// <summary>
    /// FieldType is the stored type. MarkerKind is the kind of marker found in the document, and an
    /// override may replace either for the editor.
    /// </summary>
    public FieldType FieldType { get; set; }
    public bool IsRequired { get; set; }
    public bool IsRepeatable { get; set; }
    public int SortOrder { get; set; }
    public string? GroupName { get; set; }
    /// <summary>
    /// IsCandidate, with CandidateRawText, marks text that was detected as a possible field rather
    /// than an explicit marker.
    /// </summary>
    public bool IsCandidate { get; set; }
    public MarkerKind MarkerKind { get; set; }
    public string? CandidateRawText { get; set; }
    /// <summary>
    /// SelectOptions, DefaultValueJson and ValidationRulesJson are stored as raw strings and parsed
    /// by their consumers.
    /// </summary>
    public string? SelectOptions { get; set; }
    public string? DefaultValueJson { get; set; }
    public string? ValidationRulesJson { get; set; }

    /// <summary>
    /// When true, a repeating group's columns are each in their own per-cell
    /// list: the user fills "<c>root_i</c>" and it is
    /// split into per-cell lists pasted in order. When false, the whole column
    /// is one multi-line text pasted as-is. Only
    /// meaningful when <see cref="IsRepeatable"/> is true.
    /// </summary>
    public bool RepeaterValuesPerLine { get; set; } = true;

    /// <summary>
    /// For repeater markers, describes every column of the table row the marker
    /// lives in. JSON array of { Key, Label } in cell order. Null when the
    /// cells above the marker could not be read (the marker then stands alone).
    /// </summary>
    public string? RepeaterColumnsJson { get; set; }

    /// <summary>Soft archive flag. Archived fields preserved for exports but hidden from document filling.</summary>
    public bool IsArchived { get; set; }

    /// <summary>
    /// Override is null when the user has not customised the field.
    /// </summary>
    public TemplatePackage TemplatePackage { get; set; } = null!;
    public TemplateFieldOverride? Override { get; set; }
    public ICollection<DocumentFieldValue> DocumentFieldValues { get; set; } = new List<DocumentFieldValue>();
    /// <summary>
    /// Links to each template file that contains this field.
    /// </summary>
    public ICollection<TemplateFileField> FileFields { get; set; } = new List<TemplateFileField>();
}
