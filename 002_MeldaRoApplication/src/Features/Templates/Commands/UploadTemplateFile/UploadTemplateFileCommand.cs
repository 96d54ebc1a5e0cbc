using MediatR;
using MeldaRo.Application.DTOs.Templates;

namespace MeldaRo.Application.Features.Templates.Commands.UploadTemplateFile;

/// <summary>
/// Adds a .docx, .doc or .rtf file to the template; the handler disposes FileStream.
/// </summary>
public record UploadTemplateFileCommand(Guid TemplateId, Guid UserId, string FileName, Stream FileStream) : IRequest<TemplateFileDto>;
