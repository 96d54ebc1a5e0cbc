/*
 * Asks which placeholders AI finds in one file of a user's template.
 */
using MediatR;
using MeldaRo.Application.DTOs.Templates;

namespace MeldaRo.Application.Features.Templates.Queries.NormalizePreview;

public record NormalizePreviewQuery(Guid TemplateId, Guid FileId, Guid UserId)
    : IRequest<NormalizePreviewResult>;
