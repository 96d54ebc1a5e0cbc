using MediatR;
using MeldaRo.Application.Templates;

namespace MeldaRo.Application.Features.Folders.Queries.ExportFolderPackage;

/// <summary>
/// Handles folder package export queries. Delegates actual bundling to
/// the ITemplatePackager interface.
/// </summary>
public class ExportFolderPackageHandler : IRequestHandler<ExportFolderPackageQuery, PackagedExport>
{
    private readonly ITemplatePackager _packager;

    public ExportFolderPackageHandler(ITemplatePackager packager)
    {
        _packager = packager;
    }

    /// <summary>
    /// Returns the packager's task directly. Folder lookup, use of UserId and not-found handling
    /// all happen inside ExportFolderAsync.
    /// </summary>
    public Task<PackagedExport> Handle(ExportFolderPackageQuery request, CancellationToken cancellationToken)
    {
        return _packager.ExportFolderAsync(request.FolderId, request.UserId, cancellationToken);
    }
}
