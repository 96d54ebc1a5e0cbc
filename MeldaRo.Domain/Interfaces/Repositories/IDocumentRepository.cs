/*
 * Declares document-package storage on top of the generic repository. It covers paged listing and
 * counting per user with an optional template filter, loading a package with its field values,
 * storing and removing output records by version, and listing packages updated since a given time.
 */
using MeldaRo.Domain.Entities;

namespace MeldaRo.Domain.Interfaces.Repositories;

public interface IDocumentRepository : IRepository<DocumentPackage>
{
    /// <summary>
    /// Page and limit select a single slice, so pass the same userId and templateId to
    /// CountByUserIdAsync to get matching totals.
    /// </summary>
    Task<IReadOnlyList<DocumentPackage>> GetByUserIdAsync(
        Guid userId, int page, int limit,
        Guid? templateId = null,
        CancellationToken cancellationToken = default);
    Task<int> CountByUserIdAsync(Guid userId, Guid? templateId = null,
        CancellationToken cancellationToken = default);
    Task<DocumentPackage?> GetWithFieldValuesAsync(Guid id, CancellationToken cancellationToken = default);
    Task AddFieldValueAsync(DocumentFieldValue fieldValue, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the DocumentOutput once it is added.
    /// </summary>
    Task<DocumentOutput> AddOutputAsync(DocumentOutput output, CancellationToken ct = default);
    Task<IReadOnlyList<DocumentOutput>> GetOutputsAsync(Guid documentId, CancellationToken ct = default);
    /// <summary>
    /// Narrows GetOutputsAsync to the outputs of one version number of the document.
    /// </summary>
    Task<IReadOnlyList<DocumentOutput>> GetOutputsByVersionAsync(Guid documentId, int version, CancellationToken ct = default);
    Task RemoveOutputsAsync(IEnumerable<DocumentOutput> outputs, CancellationToken ct = default);
    Task<IReadOnlyList<DocumentPackage>> GetUpdatedSinceAsync(Guid userId, DateTime since, CancellationToken cancellationToken = default);
    /// <summary>
    /// Keyed only by template field id, so it is not limited to a single document.
    /// </summary>
    Task RemoveFieldValuesByTemplateFieldIdAsync(Guid templateFieldId, CancellationToken cancellationToken = default);
}
