/*
 * Manages a user's template folders, each loaded with its templates. Creates and deletes are
 * staged in the context until the caller saves.
 */
using Microsoft.EntityFrameworkCore;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces.Repositories;

namespace MeldaRo.Infrastructure.Persistence.Repositories;

public class TemplateFolderRepository : ITemplateFolderRepository
{
    private readonly ApplicationDbContext _context;

    public TemplateFolderRepository(ApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Folders come in SortOrder, and folders with equal SortOrder fall back to creation time.
    /// </summary>
    public async Task<List<TemplateFolder>> GetByUserIdAsync(Guid userId, CancellationToken ct = default)
    {
        return await _context.TemplateFolders
            .Include(f => f.Templates)
            .Where(f => f.UserId == userId)
            .OrderBy(f => f.SortOrder)
            .ThenBy(f => f.CreatedAt)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Returns null when no folder has the id.
    /// </summary>
    public async Task<TemplateFolder?> GetByIdAsync(Guid id, CancellationToken ct = default)
    {
        return await _context.TemplateFolders
            .Include(f => f.Templates)
            .FirstOrDefaultAsync(f => f.Id == id, ct);
    }

    public async Task CreateAsync(TemplateFolder folder, CancellationToken ct = default)
    {
        await _context.TemplateFolders.AddAsync(folder, ct);
    }

    /// <summary>
    /// Only marks the folder deleted. The row is removed when the caller saves.
    /// </summary>
    public Task DeleteAsync(TemplateFolder folder, CancellationToken ct = default)
    {
        _context.TemplateFolders.Remove(folder);
        return Task.CompletedTask;
    }
}
