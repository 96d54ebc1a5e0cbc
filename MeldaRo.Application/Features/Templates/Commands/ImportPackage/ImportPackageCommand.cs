using MediatR;
using MeldaRo.Application.Templates;

namespace MeldaRo.Application.Features.Templates.Commands.ImportPackage;

/// <summary>
/// Recreates the package's folders and templates for UserId, under TargetFolderId when given.
/// </summary>
public record ImportPackageCommand(Stream Archive, Guid UserId, Guid? TargetFolderId) : IRequest<ImportResult>;

/// <summary>
/// Reads the package and lists its name clashes; writes nothing.
/// </summary>
public record PreviewImportPackageCommand(Stream Archive, Guid UserId, Guid? TargetFolderId) : IRequest<ImportPreviewResult>;
