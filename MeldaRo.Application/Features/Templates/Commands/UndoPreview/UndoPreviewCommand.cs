/*
 * One undo step on a template's preview; returns undo/redo flags.
 */
using MediatR;
using MeldaRo.Application.DTOs.Templates;

namespace MeldaRo.Application.Features.Templates.Commands.UndoPreview;

public record UndoPreviewCommand(Guid TemplateId, Guid UserId) : IRequest<PreviewHistoryStateDto>;
