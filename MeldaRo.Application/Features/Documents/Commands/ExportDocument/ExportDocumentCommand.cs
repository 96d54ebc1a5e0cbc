using MediatR;
using MeldaRo.Application.DTOs.Jobs;

namespace MeldaRo.Application.Features.Documents.Commands.ExportDocument;

/// <summary>How much of the document the caller wants out.</summary>
public enum ExportScope
{
    /// <summary>Every live output file.</summary>
    All,

    /// <summary>Only the fileIds listed in <see cref="ExportDocumentCommand.FileIds"/>.</summary>
    Selected,

    /// <summary>Single output only.</summary>
    Single,
}

/// <summary>What to transform the merged DOCX into before handing it back.</summary>
public enum ExportFormat
{
    /// <summary>
    /// Written out exactly as merged, with a .docx extension.
    /// </summary>
    Docx,
    /// <summary>
    /// The merged DOCX is converted afterwards. With MergeIntoOne, only the combined document is
    /// converted, not each part.
    /// </summary>
    Pdf,
}

/// <summary>
/// Renders one or more of a document's stored template files back to real
/// <c>.docx</c> (or PDF) bytes, merging the user's captured field values in.
///
/// <b>This is a metered action.</b> Every call that passes the quota check spends
/// at most one unit of export quota or credit, charged before the files are rendered.
/// </summary>
public record ExportDocumentCommand(
    Guid DocumentId,
    Guid UserId,
    ExportScope Scope,
    List<Guid>? FileIds,
    bool MergeIntoOne = false,
    ExportFormat Format = ExportFormat.Docx
) : IRequest<JobDto>;
