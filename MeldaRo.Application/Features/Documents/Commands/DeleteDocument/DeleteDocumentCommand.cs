using MediatR;

namespace MeldaRo.Application.Features.Documents.Commands.DeleteDocument;

/// <summary>
/// Deletes document Id, its values, outputs and output files, if UserId owns it.
/// </summary>
public record DeleteDocumentCommand(Guid Id, Guid UserId) : IRequest;
