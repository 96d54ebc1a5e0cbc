using MediatR;
using MeldaRo.Application.DTOs.Templates;

namespace MeldaRo.Application.Features.Templates.Commands.UploadZip;

/// <summary>
/// Adds every Word file of a zip to the template; the handler disposes FileStream.
/// </summary>
public record UploadZipCommand(Guid TemplateId, Guid UserId, string FileName, Stream FileStream) : IRequest<List<TemplateFileDto>>;
