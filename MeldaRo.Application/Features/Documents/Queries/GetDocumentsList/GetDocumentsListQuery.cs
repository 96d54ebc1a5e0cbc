/*
 * Asks for one page of a user's documents, narrowed to one template when TemplateId is set.
 */
using MediatR;
using MeldaRo.Application.Common.Models;
using MeldaRo.Application.DTOs.Documents;

namespace MeldaRo.Application.Features.Documents.Queries.GetDocumentsList;

public record GetDocumentsListQuery(Guid UserId, int Page, int Limit, Guid? TemplateId = null)
    : IRequest<PaginatedList<DocumentDto>>;
