/*
 * Request to remove one file from a user's template package.
 */
using MediatR;

namespace MeldaRo.Application.Features.Templates.Commands.DeleteTemplateFile;

public record DeleteTemplateFileCommand(Guid TemplateId, Guid FileId, Guid UserId) : IRequest;
