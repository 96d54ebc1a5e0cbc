/*
 * A MediatR request to redo a template's last preview change.
 */
using MediatR;
using MeldaRo.Application.DTOs.Templates;

namespace MeldaRo.Application.Features.Templates.Commands.RedoPreview;

public record RedoPreviewCommand(Guid TemplateId, Guid UserId) : IRequest<PreviewHistoryStateDto>;
