/*
 * Defines the request to import a template file for a user, carrying the file name and its content
 * stream.
 */
using MediatR;
using MeldaRo.Application.DTOs.Templates;

namespace MeldaRo.Application.Features.Templates.Commands.ImportTemplate;

public record ImportTemplateCommand(
    Guid UserId,
    string FileName,
    Stream FileStream
) : IRequest<TemplateDto>;
