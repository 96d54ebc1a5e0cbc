using MediatR;
using MeldaRo.Application.DTOs.Templates;

namespace MeldaRo.Application.Features.Templates.Commands.ConvertAllTablesToRepeaters;

/// <summary>
/// Turns every qualifying table of the file into a Repeater field.
/// </summary>
public record ConvertAllTablesToRepeatersCommand(Guid TemplateId, Guid FileId, Guid UserId) : IRequest<List<TemplateFieldDto>>;
