using MediatR;
using MeldaRo.Application.DTOs.Templates;

namespace MeldaRo.Application.Features.Templates.Commands.UpdateTemplate;

/// <summary>
/// A null Name or Description leaves that value unchanged.
/// </summary>
public record UpdateTemplateCommand(Guid Id, Guid UserId, string? Name, string? Description) : IRequest<TemplateDto>;
