using MediatR;
using MeldaRo.Application.DTOs.Documents;

namespace MeldaRo.Application.Features.Documents.Commands.UpdateDocument;

/// <summary>
/// Renames the document; a null Name leaves it unchanged.
/// </summary>
public record UpdateDocumentCommand(Guid Id, Guid UserId, string? Name) : IRequest<DocumentDto>;
