/*
 * Carries the user id, paging (page 1, 20 items by default) and folder filter for a template list.
 */
using MediatR;
using MeldaRo.Application.Common.Models;
using MeldaRo.Application.DTOs.Templates;

namespace MeldaRo.Application.Features.Templates.Queries.GetTemplatesList;

public record GetTemplatesListQuery(
    Guid UserId,
    int Page = 1,
    int Limit = 20,
    Guid? FolderId = null,
    bool NoFolder = false
) : IRequest<PaginatedList<TemplateDto>>;
