/*
 * Requests an HTML preview of one file in a user's template.
 */
using MediatR;

namespace MeldaRo.Application.Features.Templates.Queries.PreviewTemplateFile;

public record PreviewTemplateFileQuery(Guid TemplateId, Guid FileId, Guid UserId)
    : IRequest<string>;
