using MeldaRo.Domain.Enums;

namespace MeldaRo.Application.DTOs.Documents;

public class DocumentDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public Guid TemplatePackageId { get; set; }
    public string Name { get; set; } = string.Empty;
    public DocumentStatus Status { get; set; }
    public string StatusName { get; set; } = string.Empty;
    public List<DocumentFieldValueDto> FieldValues { get; set; } = new();
    /// <summary>Null while the document has no exported output.</summary>
    public int? LatestExportVersion { get; set; }
    /// <summary>Size and count of the files in its output folder; filled by the list only.</summary>
    public long TotalOutputSizeBytes { get; set; }
    public int OutputCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
