/*
 * Records one named output of a document package, optionally tied to a template file, with its
 * exported file path and export counter.
 */
using MeldaRo.Domain.Common;

namespace MeldaRo.Domain.Entities;

public class DocumentOutput : BaseEntity
{
    public Guid DocumentPackageId { get; set; }
    /// <summary>
    /// Nullable: an output may have no template file.
    /// </summary>
    public Guid? TemplateFileId { get; set; }
    public string OutputName { get; set; } = string.Empty;

    // Navigation properties
    public DocumentPackage DocumentPackage { get; set; } = null!;
    public TemplateFile? TemplateFile { get; set; }

    /// <summary>Path to the server-side exported file.</summary>
    public string? OutputFileRef { get; set; }

    /// <summary>Export version counter.</summary>
    public int ExportVersion { get; set; }
}
