using MediatR;

namespace MeldaRo.Application.Features.Templates.Commands.BulkCreateDocuments;

/// <summary>
/// Creates and exports one document per data row of the template's Excel workbook.
/// </summary>
public record BulkCreateDocumentsCommand(Guid TemplateId, Guid UserId, Stream ExcelStream) : IRequest<BulkCreateDocumentsResult>;

public class BulkCreateDocumentsResult
{
    public int TotalRows { get; set; }
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    public List<BulkRowResult> Results { get; set; } = new();
}

public class BulkRowResult
{
    /// <summary>The row's number in the workbook (the header is row 1).</summary>
    public int RowNumber { get; set; }
    public bool Success { get; set; }
    public string? DocumentId { get; set; }
    public string? DocumentName { get; set; }
    public string? Error { get; set; }
}
