using MediatR;
using MeldaRo.Application.Templates;

namespace MeldaRo.Application.Features.Templates.Queries.ExportAllPackage;

/// <summary>
/// One package with every folder and template of the user.
/// </summary>
public record ExportAllPackageQuery(Guid UserId) : IRequest<PackagedExport>;
