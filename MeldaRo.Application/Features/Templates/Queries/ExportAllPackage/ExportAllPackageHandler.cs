/*
 * Answers ExportAllPackageQuery by passing the user's id straight to the packager's ExportAllAsync
 * and returning its task unawaited. The handler does no lookup or bundling of its own.
 */
using MediatR;
using MeldaRo.Application.Templates;

namespace MeldaRo.Application.Features.Templates.Queries.ExportAllPackage;

/// <summary>
/// Handles workspace package export. Delegates the bundling to ITemplatePackager.
/// </summary>
public class ExportAllPackageHandler : IRequestHandler<ExportAllPackageQuery, PackagedExport>
{
    private readonly ITemplatePackager _packager;

    public ExportAllPackageHandler(ITemplatePackager packager)
    {
        _packager = packager;
    }

    public Task<PackagedExport> Handle(ExportAllPackageQuery request, CancellationToken cancellationToken)
    {
        return _packager.ExportAllAsync(request.UserId, cancellationToken);
    }
}
