/*
 * Declares the package operations: export at three scopes (one template, one folder, all of a
 * user's templates), plus import offered both as a preview that writes nothing and as the real
 * import.
 */
namespace MeldaRo.Application.Templates;

/// <summary>
/// Writes and reads .sfpkg template packages (manifest.json plus the Word files).
/// </summary>
public interface ITemplatePackager
{
    Task<PackagedExport> ExportTemplateAsync(Guid templateId, Guid userId, CancellationToken ct = default);
    Task<PackagedExport> ExportFolderAsync(Guid folderId, Guid userId, CancellationToken ct = default);
    Task<PackagedExport> ExportAllAsync(Guid userId, CancellationToken ct = default);
    Task<ImportPreviewResult> PreviewImportAsync(Stream archive, Guid userId, Guid? targetFolderId, CancellationToken ct = default);
    Task<ImportResult> ImportAsync(Stream archive, Guid userId, Guid? targetFolderId, CancellationToken ct = default);
}
