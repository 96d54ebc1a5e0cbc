/*
 * Asks for a document's outputs and carries the user's id for the ownership check.
 */
using MediatR;
using MeldaRo.Application.DTOs.Documents;

namespace MeldaRo.Application.Features.Documents.Queries.GetDocumentOutputs;

public record GetDocumentOutputsQuery(Guid DocumentId, Guid UserId) : IRequest<List<DocumentOutputDto>>;
