using MediatR;

namespace MeldaRo.Application.Features.Templates.Commands.CommitTemplate;

/// <summary>
/// Promotes the template's candidate fields into {key} markers; returns how many were promoted.
/// </summary>
public record CommitTemplateCommand(Guid TemplateId, Guid UserId) : IRequest<int>;
