/*
 * Requests the stream of one template file by template, file and requesting user.
 */
using MediatR;
using MeldaRo.Application.Common.Models;

namespace MeldaRo.Application.Features.Templates.Queries.DownloadTemplateFile;

public record DownloadTemplateFileQuery(Guid TemplateId, Guid FileId, Guid UserId)
    : IRequest<FileDownloadResult>;
