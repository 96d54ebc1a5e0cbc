using MediatR;
using MeldaRo.Application.Templates;

namespace MeldaRo.Application.Features.Templates.Queries.ExportTemplatePackage;

/// <summary>
/// Handles single-template package export. Delegates the bundling to ITemplatePackager.
/// </summary>
public class ExportTemplatePackageHandler : IRequestHandler<ExportTemplatePackageQuery, PackagedExport>
{
    private readonly ITemplatePackager _packager;

    public ExportTemplatePackageHandler(ITemplatePackager packager)
    {
        _packager = packager;
    }

    /// <summary>
    /// Template lookup, ownership and not-found handling all happen inside ExportTemplateAsync.
    /// </summary>
    public Task<PackagedExport> Handle(ExportTemplatePackageQuery request, CancellationToken cancellationToken)
    {
        return _packager.ExportTemplateAsync(request.TemplateId, request.UserId, cancellationToken);
    }
}
