/*
 * A MediatR request, answered with a TemplateFieldDto, that locates a text span in one template
 * file by paragraph index, character offset and length, and names the field it should become.
 */
using MediatR;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Domain.Enums;

namespace MeldaRo.Application.Features.Templates.Commands.PromoteHighlight;

public record PromoteHighlightCommand(
    Guid TemplateId,
    Guid FileId,
    Guid UserId,
    int ParagraphIndex,
    int CharOffset,
    int Length,
    string FieldKey,
    string Label,
    FieldType FieldType,
    string? GroupName = null,
    Guid? ExistingFieldId = null,
    string? SelectedText = null) : IRequest<TemplateFieldDto>;
