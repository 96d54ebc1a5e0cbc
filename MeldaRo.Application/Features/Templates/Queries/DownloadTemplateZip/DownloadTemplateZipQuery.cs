using MediatR;
using MeldaRo.Application.Common.Models;

namespace MeldaRo.Application.Features.Templates.Queries.DownloadTemplateZip;

/// <summary>
/// A zip of the template's active files.
/// </summary>
public record DownloadTemplateZipQuery(Guid TemplateId, Guid UserId) : IRequest<FileDownloadResult>;
