/*
 * Describes one field of a template package: key, label, type as both an enum and a name, required
 * and repeatable flags, sort order and group, plus optional JSON strings for select options,
 * default value, validation rules and repeater columns.
 */
using MeldaRo.Domain.Enums;

namespace MeldaRo.Application.DTOs.Templates;

public class TemplateFieldDto
{
    public System.Guid Id { get; set; }
    public System.Guid TemplatePackageId { get; set; }
    public string FieldKey { get; set; } = string.Empty;
    public string DefaultLabel { get; set; } = string.Empty;
    public FieldType FieldType { get; set; }
    public string FieldTypeName { get; set; } = string.Empty;
    public bool IsRequired { get; set; }
    public bool IsRepeatable { get; set; }
    public int SortOrder { get; set; }
    public string? GroupName { get; set; }
    /// <summary>
    /// IsCandidate, MarkerKind and CandidateRawText go together, and the raw text may be null.
    /// </summary>
    public bool IsCandidate { get; set; }
    public MarkerKind MarkerKind { get; set; }
    public string? CandidateRawText { get; set; }
    public string? SelectOptions { get; set; }
    public string? DefaultValueJson { get; set; }
    public string? ValidationRulesJson { get; set; }
    public string? RepeaterColumnsJson { get; set; }
    /// <summary>Biến nhân bản: mỗi dòng = một giá trị (Word RepeaterRange).</summary>
    public bool RepeaterValuesPerLine { get; set; } = true;
}
