/*
 * Asks for one template as a .sfpkg package for UserId.
 */
using MediatR;
using MeldaRo.Application.Templates;

namespace MeldaRo.Application.Features.Templates.Queries.ExportTemplatePackage;

public record ExportTemplatePackageQuery(Guid TemplateId, Guid UserId) : IRequest<PackagedExport>;
