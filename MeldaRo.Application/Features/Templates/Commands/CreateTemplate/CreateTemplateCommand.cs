using MediatR;
using MeldaRo.Application.DTOs.Templates;

namespace MeldaRo.Application.Features.Templates.Commands.CreateTemplate;

/// <summary>
/// Creates a Draft template for UserId, in FolderId when given (the folder must be the user's).
/// </summary>
public record CreateTemplateCommand(Guid UserId, string Name, string? Description, Guid? FolderId) : IRequest<TemplateDto>;
