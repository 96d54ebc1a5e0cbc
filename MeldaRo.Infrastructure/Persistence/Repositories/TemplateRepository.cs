/*
 * Reads and stages writes for template packages and their child rows (files, fields, file-field
 * links and field overrides) through the context and _dbSet inherited from the generic repository.
 * The add, remove and upsert methods only change the context's change tracker, so nothing reaches
 * the database until the caller saves the context. Listing and counting apply the same user and
 * folder filter, so a page and its total describe the same set of rows.
 */
using Microsoft.EntityFrameworkCore;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces.Repositories;

namespace MeldaRo.Infrastructure.Persistence.Repositories;

public class TemplateRepository : Repository<TemplatePackage>, ITemplateRepository
{
    public TemplateRepository(ApplicationDbContext context) : base(context) { }

    /// <summary>
    /// Pages are 1-based: page 3 with limit 20 skips 40 rows and returns rows 41 to 60.
    /// </summary>
    public async Task<IReadOnlyList<TemplatePackage>> GetByUserIdAsync(Guid userId, int page, int limit, Guid? folderId = null, bool noFolder = false, CancellationToken cancellationToken = default)
    {
        var query = _dbSet.Where(t => t.UserId == userId);
        // noFolder wins over folderId: when both are given, only templates without a folder are
        // returned. When neither is given, all of the user's templates are returned.
        if (noFolder)
            query = query.Where(t => t.FolderId == null);
        else if (folderId.HasValue)
            query = query.Where(t => t.FolderId == folderId.Value);

        // Sorting newest first before Skip/Take fixes which rows fall on each page. Only the files
        // are loaded, not their field links.
        return await query
            .Include(t => t.TemplateFiles)
            .OrderByDescending(t => t.CreatedAt)
            .Skip((page - 1) * limit)
            .Take(limit)
            .ToListAsync(cancellationToken);
    }

    public async Task<int> CountByUserIdAsync(Guid userId, Guid? folderId = null, bool noFolder = false, CancellationToken cancellationToken = default)
    {
        var query = _dbSet.Where(t => t.UserId == userId);
        if (noFolder)
            query = query.Where(t => t.FolderId == null);
        else if (folderId.HasValue)
            query = query.Where(t => t.FolderId == folderId.Value);
        // This must keep the same filter as GetByUserIdAsync, or page totals stop matching the
        // listed rows.
        return await query.CountAsync(cancellationToken);
    }

    /// <summary>
    /// Loads the full graph: each file with its field links and each link's field, plus the
    /// package's own fields with their overrides. Returns null when no package has this id.
    /// </summary>
    public async Task<TemplatePackage?> GetWithFilesAndFieldsAsync(Guid id, CancellationToken cancellationToken = default)
    {
        return await _dbSet
            .Include(t => t.TemplateFiles)
                .ThenInclude(f => f.FileFields)
                    .ThenInclude(ff => ff.TemplateField)
            .Include(t => t.TemplateFields)
                .ThenInclude(f => f.Override)
            .FirstOrDefaultAsync(t => t.Id == id, cancellationToken);
    }

    /// <summary>
    /// AddAsync only begins tracking the field, and the same instance is returned so the caller can
    /// keep using it.
    /// </summary>
    public async Task<TemplateField> AddFieldAsync(TemplateField field, CancellationToken cancellationToken = default)
    {
        await _context.Set<TemplateField>().AddAsync(field, cancellationToken);
        return field;
    }

    /// <summary>
    /// Remove only marks the row for deletion. The work is synchronous, so a completed task is
    /// returned.
    /// </summary>
    public Task RemoveFieldAsync(TemplateField field, CancellationToken cancellationToken = default)
    {
        _context.Set<TemplateField>().Remove(field);
        return Task.CompletedTask;
    }

    public async Task<TemplateFile?> GetFileAsync(Guid fileId, CancellationToken ct = default)
    {
        return await _context.Set<TemplateFile>().FirstOrDefaultAsync(f => f.Id == fileId, ct);
    }

    public async Task<TemplateFile> AddFileAsync(TemplateFile file, CancellationToken ct = default)
    {
        await _context.Set<TemplateFile>().AddAsync(file, ct);
        return file;
    }

    public Task RemoveFileAsync(TemplateFile file, CancellationToken ct = default)
    {
        _context.Set<TemplateFile>().Remove(file);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stages deletion of every link that points at the field. When no link exists, nothing
    /// changes.
    /// </summary>
    public async Task RemoveFileFieldsByFieldIdAsync(Guid fieldId, CancellationToken ct = default)
    {
        var fileFields = await _context.Set<TemplateFileField>()
            .Where(ff => ff.TemplateFieldId == fieldId)
            .ToListAsync(ct);
        if (fileFields.Count > 0)
            _context.Set<TemplateFileField>().RemoveRange(fileFields);
    }

    /// <summary>
    /// Removes at most one link, the first match for this file and field pair. A missing pair is a
    /// no-op.
    /// </summary>
    public async Task RemoveFileFieldByFieldAsync(Guid fileId, Guid fieldId, CancellationToken ct = default)
    {
        var fileField = await _context.Set<TemplateFileField>()
            .FirstOrDefaultAsync(ff => ff.TemplateFileId == fileId && ff.TemplateFieldId == fieldId, ct);
        if (fileField is not null)
            _context.Set<TemplateFileField>().Remove(fileField);
    }

    public async Task<int> CountFileFieldsByFieldAsync(Guid fieldId, CancellationToken ct = default)
    {
        return await _context.Set<TemplateFileField>()
            .CountAsync(ff => ff.TemplateFieldId == fieldId, ct);
    }

    /// <summary>
    /// Duplicate ids collapse, and an empty input returns an empty dictionary without running a
    /// query. Templates with no documents are left out of the result rather than mapped to 0. For
    /// example, ids {A, A, B}, where A has 3 documents and B has none, yield {A: 3}.
    /// </summary>
    public async Task<IDictionary<Guid, int>> CountDocumentsByTemplateIdsAsync(IEnumerable<Guid> templateIds, CancellationToken ct = default)
    {
        var ids = templateIds.Distinct().ToList();
        if (ids.Count == 0) return new Dictionary<Guid, int>();
        return await _context.Set<Domain.Entities.DocumentPackage>()
            .Where(d => ids.Contains(d.TemplatePackageId))
            .GroupBy(d => d.TemplatePackageId)
            .Select(g => new { TemplateId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.TemplateId, x => x.Count, ct);
    }

    public async Task<TemplateFileField> AddFileFieldAsync(TemplateFileField fileField, CancellationToken ct = default)
    {
        await _context.Set<TemplateFileField>().AddAsync(fileField, ct);
        return fileField;
    }

    public async Task<IReadOnlyList<TemplateFileField>> GetFileFieldsAsync(Guid fileId, CancellationToken ct = default)
    {
        return await _context.Set<TemplateFileField>()
            .Include(ff => ff.TemplateField)
            .Where(ff => ff.TemplateFileId == fileId)
            .ToListAsync(ct);
    }

    /// <summary>
    /// The comparison is strict, so a template whose UpdatedAt equals since is excluded. The folder
    /// and fields with overrides are loaded, but the files are not.
    /// </summary>
    public async Task<IReadOnlyList<TemplatePackage>> GetUpdatedSinceAsync(Guid userId, DateTime since, CancellationToken cancellationToken = default)
    {
        return await _dbSet
            .Where(t => t.UserId == userId && t.UpdatedAt > since)
            .Include(t => t.Folder)
            .Include(t => t.TemplateFields)
                .ThenInclude(f => f.Override)
            .OrderByDescending(t => t.UpdatedAt)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// An existing override is found by TemplateFieldId alone. When none exists, the passed object
    /// itself is tracked for insert and returned.
    /// </summary>
    public async Task<TemplateFieldOverride> UpsertFieldOverrideAsync(TemplateFieldOverride ovr, CancellationToken ct = default)
    {
        var existing = await _context.Set<TemplateFieldOverride>()
            .FirstOrDefaultAsync(o => o.TemplateFieldId == ovr.TemplateFieldId, ct);

        if (existing is null)
        {
            await _context.Set<TemplateFieldOverride>().AddAsync(ovr, ct);
            return ovr;
        }

        // Only the editable values are copied, so the existing row keeps its own Id and
        // TemplateFieldId.
        existing.CustomLabel = ovr.CustomLabel;
        existing.CustomType = ovr.CustomType;
        existing.IsRequired = ovr.IsRequired;
        existing.HelpText = ovr.HelpText;
        existing.SortOrder = ovr.SortOrder;
        existing.UpdatedAt = DateTime.UtcNow;
        // Setting the state to Modified writes every column of the row on save, not only the ones
        // changed here.
        _context.Entry(existing).State = EntityState.Modified;
        return existing;
    }
}
