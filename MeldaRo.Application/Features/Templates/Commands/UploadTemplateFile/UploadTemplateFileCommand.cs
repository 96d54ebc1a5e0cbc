using MediatR;
using MeldaRo.Application.DTOs.Templates;

namespace MeldaRo.Application.Features.Templates.Commands.UploadTemplateFile;

/// <summary>
/// Adds a .docx, .doc or .rtf file to the template; the handler disposes FileStream. RelativePath
/// is the file's path inside an uploaded zip.
/// </summary>
public record UploadTemplateFileCommand(Guid TemplateId, Guid UserId, string FileName, Stream FileStream, string? RelativePath = null)
    : IRequest<TemplateFileDto>;
