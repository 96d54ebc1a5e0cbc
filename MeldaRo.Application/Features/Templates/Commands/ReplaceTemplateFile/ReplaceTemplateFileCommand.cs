/*
 * Carries a replacement upload for one template file, with the requesting user; the handler
 * disposes the stream.
 */
using MeldaRo.Application.DTOs.Templates;
using MediatR;

namespace MeldaRo.Application.Features.Templates.Commands.ReplaceTemplateFile;

public record ReplaceTemplateFileCommand(
    Guid TemplateId,
    Guid FileId,
    Guid UserId,
    string FileName,
    Stream FileStream
) : IRequest<TemplateFileDto>;
