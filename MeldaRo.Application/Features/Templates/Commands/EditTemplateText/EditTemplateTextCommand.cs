/*
 * Request to replace a text span, located by paragraph, offset and length, in a template file.
 */
using MediatR;

namespace MeldaRo.Application.Features.Templates.Commands.EditTemplateText;

public record EditTemplateTextCommand(
    Guid TemplateId,
    Guid UserId,
    Guid FileId,
    int ParagraphIndex,
    int CharOffset,
    int Length,
    string SelectedText,
    string NewText) : IRequest;
