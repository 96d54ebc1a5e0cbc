/*
 * One exported output file of a document, recorded per export version.
 */
namespace MeldaRo.Application.DTOs.Documents;

public class DocumentOutputDto
{
    public Guid Id { get; set; }
    public Guid DocumentPackageId { get; set; }
    /// <summary>
    /// Null when the output is not tied to a single template file.
    /// </summary>
    public Guid? TemplateFileId { get; set; }
    public string OutputName { get; set; } = string.Empty;
    /// <summary>Path under the web root, e.g. outputs/{documentId}/{file}.</summary>
    public string? OutputFileRef { get; set; }
    public int ExportVersion { get; set; }
    public DateTime CreatedAt { get; set; }
}
