/*
 * Request to move a user's template from Review to Active, returning its DTO.
 */
using MediatR;
using MeldaRo.Application.DTOs.Templates;

namespace MeldaRo.Application.Features.Templates.Commands.FinalizeTemplate;

public record FinalizeTemplateCommand(Guid TemplateId, Guid UserId) : IRequest<TemplateDto>;
