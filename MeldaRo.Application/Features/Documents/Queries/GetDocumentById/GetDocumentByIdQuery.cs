/*
 * Carries the id of the document to fetch and the id of the user asking for it.
 */
using MediatR;
using MeldaRo.Application.DTOs.Documents;

namespace MeldaRo.Application.Features.Documents.Queries.GetDocumentById;

public record GetDocumentByIdQuery(Guid Id, Guid UserId) : IRequest<DocumentDto>;
