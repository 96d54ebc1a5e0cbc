/*
 * Declares template-package storage. It covers paged listing and counting per user filtered by
 * folder, loading a template with its files and fields, and managing fields, files and the
 * TemplateFileField links between them. It also covers field overrides, document counts for many
 * templates at once, and listing templates updated since a given time.
 */
using MeldaRo.Domain.Entities;

namespace MeldaRo.Domain.Interfaces.Repositories;

public interface ITemplateRepository : IRepository<TemplatePackage>
{
    /// <summary>
    /// folderId and noFolder are separate filters, so pass the same pair to CountByUserIdAsync to
    /// get matching page totals.
    /// </summary>
    Task<IReadOnlyList<TemplatePackage>> GetByUserIdAsync(
        Guid userId, int page, int limit,
        Guid? folderId = null, bool noFolder = false,
        CancellationToken cancellationToken = default);
    Task<int> CountByUserIdAsync(Guid userId,
        Guid? folderId = null, bool noFolder = false,
        CancellationToken cancellationToken = default);
    Task<TemplatePackage?> GetWithFilesAndFieldsAsync(Guid id, CancellationToken cancellationToken = default);
    Task<TemplateField> AddFieldAsync(TemplateField field, CancellationToken cancellationToken = default);
    Task RemoveFieldAsync(TemplateField field, CancellationToken cancellationToken = default);
    /// <summary>
    /// Removes a field's links across all files, while RemoveFileFieldByFieldAsync below removes
    /// only the link between one file and one field.
    /// </summary>
    Task RemoveFileFieldsByFieldIdAsync(Guid fieldId, CancellationToken cancellationToken = default);
    Task RemoveFileFieldByFieldAsync(Guid fileId, Guid fieldId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Counts how many file links a field still has after one is removed.
    /// </summary>
    Task<int> CountFileFieldsByFieldAsync(Guid fieldId, CancellationToken cancellationToken = default);
    Task<TemplateFile?> GetFileAsync(Guid fileId, CancellationToken ct = default);
    Task<TemplateFile> AddFileAsync(TemplateFile file, CancellationToken ct = default);
    Task RemoveFileAsync(TemplateFile file, CancellationToken ct = default);
    /// <summary>
    /// Takes many template ids in one call and returns a count keyed by template id.
    /// </summary>
    Task<IDictionary<Guid, int>> CountDocumentsByTemplateIdsAsync(IEnumerable<Guid> templateIds, CancellationToken ct = default);
    /// <summary>
    /// Inserts or updates the override and returns the stored one.
    /// </summary>
    Task<TemplateFieldOverride> UpsertFieldOverrideAsync(TemplateFieldOverride ovr, CancellationToken ct = default);
    Task<TemplateFileField> AddFileFieldAsync(TemplateFileField fileField, CancellationToken ct = default);
    Task<IReadOnlyList<TemplateFileField>> GetFileFieldsAsync(Guid fileId, CancellationToken ct = default);
    Task<IReadOnlyList<TemplatePackage>> GetUpdatedSinceAsync(Guid userId, DateTime since, CancellationToken cancellationToken = default);
}
