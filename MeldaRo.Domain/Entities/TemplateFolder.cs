/*
 * Represents a user's folder of templates. Folders nest through ParentId, Parent and Children, and
 * SortOrder sets their order among siblings.
 */
using MeldaRo.Domain.Common;

namespace MeldaRo.Domain.Entities;

public class TemplateFolder : AuditableEntity
{
    public Guid UserId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; } = 0;
    /// <summary>
    /// A null ParentId leaves the folder with no parent, at the top level.
    /// </summary>
    public Guid? ParentId { get; set; }

    // Navigation
    public User User { get; set; } = null!;
    public TemplateFolder? Parent { get; set; }
    public ICollection<TemplateFolder> Children { get; set; } = new List<TemplateFolder>();
    public ICollection<TemplatePackage> Templates { get; set; } = new List<TemplatePackage>();
}
