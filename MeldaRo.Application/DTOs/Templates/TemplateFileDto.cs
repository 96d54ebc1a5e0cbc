using MeldaRo.Domain.Enums;
using System.Collections.Generic;

namespace MeldaRo.Application.DTOs.Templates;

public class TemplateFileDto
{
    public System.Guid Id { get; set; }
    public System.Guid TemplatePackageId { get; set; }
    public string OriginalName { get; set; } = string.Empty;
    public StorageProvider StorageProvider { get; set; }
    public string? ServerFileRef { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Nullable; when set, it is the key that manifest FileKeys refer to.
    /// </summary>
    public string? RelativePath { get; set; }
    /// <summary>Số field có candidate (<code>(( </code> hoặc <code>&lt;&lt;</code>).</summary>
    public int CandidatePlaceholderCount { get; set; }
    /// <summary>Bảng lặp trong .docx — không phải field input (admin).</summary>
    public int RepeatableTableCandidateCount { get; set; }
    /// <summary>
    /// Starts as an empty list, so a file with no fields gives no null.
    /// </summary>
    public List<string> FieldKeys { get; set; } = new();
}
