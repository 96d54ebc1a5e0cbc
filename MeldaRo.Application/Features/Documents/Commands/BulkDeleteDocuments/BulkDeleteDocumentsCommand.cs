using MediatR;

namespace MeldaRo.Application.Features.Documents.Commands.BulkDeleteDocuments;

/// <summary>
/// Deletes the listed documents that UserId owns; others are skipped. Returns how many were deleted.
/// </summary>
public record BulkDeleteDocumentsCommand(List<Guid> Ids, Guid UserId) : IRequest<int>;
