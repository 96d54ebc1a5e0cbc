/*
 * Reads and stages changes for document packages, their field values and their generated outputs
 * through EF Core. Queries filter by owner, and optionally by template, and eager-load related
 * collections. Write methods only add entities to the shared context or mark them for removal, so
 * nothing reaches the database until the caller saves. GetByUserIdAsync and CountByUserIdAsync
 * apply the same filters, which lets a page and its total agree.
 */
using Microsoft.EntityFrameworkCore;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces.Repositories;

namespace MeldaRo.Infrastructure.Persistence.Repositories;

public class DocumentRepository : Repository<DocumentPackage>, IDocumentRepository
{
    public DocumentRepository(ApplicationDbContext context) : base(context) { }

    /// <summary>
    /// Pages are 1-based: page 2 with limit 20 skips 20 rows and returns rows 21 to 40. Each
    /// package comes with its outputs, but field values are not loaded.
    /// </summary>
    public async Task<IReadOnlyList<DocumentPackage>> GetByUserIdAsync(Guid userId, int page, int limit, Guid? templateId = null, CancellationToken cancellationToken = default)
    {
        var query = _dbSet.Where(d => d.UserId == userId);
        // With no template id, the query returns every document the user owns.
        if (templateId.HasValue)
            query = query.Where(d => d.TemplatePackageId == templateId.Value);

        // Sorting before Skip and Take keeps pages in a stable order, newest first.
        return await query
            .Include(d => d.Outputs)
            .OrderByDescending(d => d.CreatedAt)
            .Skip((page - 1) * limit)
            .Take(limit)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Uses the same filter as GetByUserIdAsync; keep the two in step or page totals will drift
    /// from page contents.
    /// </summary>
    public async Task<int> CountByUserIdAsync(Guid userId, Guid? templateId = null, CancellationToken cancellationToken = default)
    {
        var query = _dbSet.Where(d => d.UserId == userId);
        if (templateId.HasValue)
            query = query.Where(d => d.TemplatePackageId == templateId.Value);

        return await query.CountAsync(cancellationToken);
    }

    /// <summary>
    /// Loads field values together with their template field definitions, plus the outputs. Returns
    /// null when no package has the id.
    /// </summary>
    public async Task<DocumentPackage?> GetWithFieldValuesAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _dbSet
            .Include(d => d.FieldValues).ThenInclude(v => v.TemplateField)
            .Include(d => d.Outputs)
            .FirstOrDefaultAsync(d => d.Id == id, cancellationToken);
    }

    /// <summary>
    /// Loads every value that points at the template field and marks it deleted. The rows go when
    /// the caller saves.
    /// </summary>
    public async Task RemoveFieldValuesByTemplateFieldIdAsync(Guid templateFieldId, CancellationToken cancellationToken = default)
    {
        var values = await _context.Set<DocumentFieldValue>()
            .Where(v => v.TemplateFieldId == templateFieldId)
            .ToListAsync(cancellationToken);

        // When no value matches, nothing is staged.
        if (values.Count > 0)
            _context.Set<DocumentFieldValue>().RemoveRange(values);
    }

    /// <summary>
    /// The comparison is strict, so a document whose UpdatedAt equals since exactly is left out.
    /// Results come newest update first, fully loaded.
    /// </summary>
    public async Task<IReadOnlyList<DocumentPackage>> GetUpdatedSinceAsync(Guid userId, DateTime since, CancellationToken cancellationToken = default)
    {
        return await _dbSet
            .Where(d => d.UserId == userId && d.UpdatedAt > since)
            .Include(d => d.FieldValues).ThenInclude(v => v.TemplateField)
            .Include(d => d.Outputs)
            .OrderByDescending(d => d.UpdatedAt)
            .ToListAsync(cancellationToken);
    }

    public async Task AddFieldValueAsync(DocumentFieldValue fieldValue, CancellationToken cancellationToken = default)
    {
        await _context.Set<DocumentFieldValue>().AddAsync(fieldValue, cancellationToken);
    }

    /// <summary>
    /// Returns the same instance it was given, now tracked as Added.
    /// </summary>
    public async Task<DocumentOutput> AddOutputAsync(DocumentOutput output, CancellationToken ct = default)
    {
        await _context.Set<DocumentOutput>().AddAsync(output, ct);
        return output;
    }

    public async Task<IReadOnlyList<DocumentOutput>> GetOutputsAsync(Guid documentId, CancellationToken ct = default)
    {
        return await _context.Set<DocumentOutput>()
            .Where(o => o.DocumentPackageId == documentId)
            .OrderByDescending(o => o.CreatedAt)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Matches only outputs of the given document whose ExportVersion equals version. No order is
    /// applied.
    /// </summary>
    public async Task<IReadOnlyList<DocumentOutput>> GetOutputsByVersionAsync(Guid documentId, int version, CancellationToken ct = default)
    {
        return await _context.Set<DocumentOutput>()
            .Where(o => o.DocumentPackageId == documentId && o.ExportVersion == version)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Runs synchronously: it marks the given outputs deleted and returns a completed task.
    /// </summary>
    public Task RemoveOutputsAsync(IEnumerable<DocumentOutput> outputs, CancellationToken ct = default)
    {
        _context.Set<DocumentOutput>().RemoveRange(outputs);
        return Task.CompletedTask;
    }
}
