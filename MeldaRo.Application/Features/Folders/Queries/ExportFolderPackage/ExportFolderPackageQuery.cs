using MediatR;
using MeldaRo.Application.Templates;

namespace MeldaRo.Application.Features.Folders.Queries.ExportFolderPackage;

/// <summary>
/// Requests a package export of the given folder, scoped to the
/// authenticated user.
/// </summary>
public record ExportFolderPackageQuery(Guid FolderId, Guid UserId) : IRequest<PackagedExport>;
