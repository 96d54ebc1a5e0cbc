using MeldaRo.Domain.Common;
using MeldaRo.Domain.Enums;

namespace MeldaRo.Domain.Entities;

/// <summary>
/// A user's filled instance of a template package, holding its field values and exported outputs.
/// </summary>
public class DocumentPackage : AuditableEntity
{
    public Guid UserId { get; set; }
    public Guid TemplatePackageId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// No default is set, so a new package takes the enum's zero value.
    /// </summary>
    public DocumentStatus Status { get; set; }

    // Navigation properties
    public User User { get; set; } = null!;
    public TemplatePackage TemplatePackage { get; set; } = null!;
    public ICollection<DocumentFieldValue> FieldValues { get; set; } = new List<DocumentFieldValue>();
    /// <summary>
    /// Collections start empty rather than null, so a freshly built package can be added to and
    /// counted without null checks.
    /// </summary>
    public ICollection<DocumentOutput> Outputs { get; set; } = new List<DocumentOutput>();

    /// <summary>FK to Job table; null until export job is queued. UUID string from PostgreSQL external job queue.</summary>
    public string? ExportJobId { get; set; }
}
