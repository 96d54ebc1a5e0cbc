using MeldaRo.Domain.Common;
using MeldaRo.Domain.Enums;

namespace MeldaRo.Domain.Entities;

/// <summary>
/// One document file within a template package.
/// </summary>
public class TemplateFile : BaseEntity
{
    public Guid TemplatePackageId { get; set; }
    public string OriginalName { get; set; } = string.Empty;
    /// <summary>
    /// StorageProvider tells how ServerFileRef and RelativePath should be resolved.
    /// </summary>
    public StorageProvider StorageProvider { get; set; }
    public string? ServerFileRef { get; set; }
    public int SortOrder { get; set; }
    /// <summary>
    /// Inactive files stay attached to the package instead of being deleted.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Relative path under FileStorage:RootPath for the full template folder tree.
    /// e.g. "wwwroot/Files/ContractTemplates/te_{id}/pic_{picId}/{cleanName}/{cleanName}.docx"
    /// Null for legacy flat-file records.
    /// </summary>
    public string? RelativePath { get; set; }

    /// <summary>
    /// One-time ORIGINAL backup (<c>.original.docx</c> beside the file): the
    /// user-uploaded {{}}-detected source, never overwritten. Distinct from
    /// <c>.backup.</c> (the per-edit snapshot beside the live file). Null for
    /// legacy rows (archive path falls back to the live <c>{name}.docx</c>).
    /// </summary>
    public string? OriginalBackupPath { get; set; }

    /// <summary>
    /// Package that owns this file.
    /// </summary>
    public TemplatePackage TemplatePackage { get; set; } = null!;
    /// <summary>
    /// Join rows listing which fields appear in this file.
    /// </summary>
    public ICollection<TemplateFileField> FileFields { get; set; } = new List<TemplateFileField>();
}
