/*
 * Represents one user's template, with a name, an optional description and folder, and a status
 * that starts at Draft. It links to the files and fields that make it up and to the document
 * packages made from it.
 */
using MeldaRo.Domain.Common;
using MeldaRo.Domain.Enums;

namespace MeldaRo.Domain.Entities;

public class TemplatePackage : AuditableEntity
{
    public Guid UserId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public TemplateStatus Status { get; set; } = TemplateStatus.Draft;
    /// <summary>
    /// Stored as a free string rather than a Guid.
    /// </summary>
    public string? AnalyzeJobId { get; set; }
    /// <summary>
    /// A null value leaves the template outside any folder.
    /// </summary>
    public Guid? FolderId { get; set; }

    // Navigation
    public User User { get; set; } = null!;
    public TemplateFolder? Folder { get; set; }
    public ICollection<TemplateFile> TemplateFiles { get; set; } = new List<TemplateFile>();
    public ICollection<TemplateField> TemplateFields { get; set; } = new List<TemplateField>();
    public ICollection<DocumentPackage> DocumentPackages { get; set; } = new List<DocumentPackage>();
}
