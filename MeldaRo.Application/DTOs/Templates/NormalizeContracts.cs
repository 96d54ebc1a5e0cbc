/*
 * Plain data contracts with no logic, for creating a template and for a normalization preview and
 * apply step. A preview holds a count and a list of mappings, each marked with a NormalizeStatus.
 * An apply result reports whether the file changed, field counts, and per-mapping replacement
 * flags.
 */
namespace MeldaRo.Application.DTOs.Templates;

public class CreateTemplateDto
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public Guid? FolderId { get; set; }
}

public record NormalizeMappingItem(
    string OriginalText,
    string FieldCode,
    string Label,
    string FieldType);

public class NormalizePreviewResult
{
    public int TotalFound { get; set; }
    /// <summary>
    /// Initialised to an empty list, so a new result has no null list even when nothing is found.
    /// </summary>
    public List<NormalizeMappingDto> Mappings { get; set; } = [];
}

public class NormalizeMappingDto
{
    public string OriginalText { get; set; } = string.Empty;
    public string FieldCode { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string FieldType { get; set; } = string.Empty;
    public string? Context { get; set; }
    /// <summary>
    /// AlreadyMapped is the enum's first member (value 0), so a new mapping reports AlreadyMapped
    /// until Status is set.
    /// </summary>
    public NormalizeStatus Status { get; set; }
}

public class ApplyNormalizationResult
{
    public bool FileModified { get; set; }
    public int FieldsCreated { get; set; }
    public int FieldsExisting { get; set; }
    public List<MappingApplicationResult> Results { get; set; } = [];
}

public class MappingApplicationResult
{
    public string OriginalText { get; set; } = string.Empty;
    public string FieldCode { get; set; } = string.Empty;
    public bool Replaced { get; set; }
}

/// <summary>
/// Two flags only; the type holds no history itself.
/// </summary>
public sealed record PreviewHistoryStateDto(bool CanUndo, bool CanRedo);

/// <summary>
/// Whether a found placeholder already has a field of its code in the template.
/// </summary>
public enum NormalizeStatus
{
    AlreadyMapped,
    NewPlaceholder
}
