/*
 * Query asking, for one user, whether a template's preview can be undone or redone.
 */
using MediatR;
using MeldaRo.Application.DTOs.Templates;

namespace MeldaRo.Application.Features.Templates.Queries.GetPreviewHistoryState;

public record GetPreviewHistoryStateQuery(Guid TemplateId, Guid UserId) : IRequest<PreviewHistoryStateDto>;
