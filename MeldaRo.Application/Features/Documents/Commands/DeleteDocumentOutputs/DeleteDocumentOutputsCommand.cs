using MediatR;

namespace MeldaRo.Application.Features.Documents.Commands.DeleteDocumentOutputs;

/// <summary>
/// Deletes one export version of the document and its files; returns how many outputs went.
/// </summary>
public record DeleteDocumentOutputsCommand(Guid DocumentId, int Version, Guid UserId) : IRequest<int>;
