/*
 * Keeps each user's AI provider preferences and encrypted API keys, looked up by user id.
 * UpsertAsync adds a new record when the user has none. Otherwise it copies the incoming values
 * onto the existing tracked record. Changes are staged only, and the caller saves them.
 */
using Microsoft.EntityFrameworkCore;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces.Repositories;
using MeldaRo.Infrastructure.Persistence;

namespace MeldaRo.Infrastructure.Persistence.Repositories;

public class IntegrationRepository : IIntegrationRepository
{
    private readonly ApplicationDbContext _context;

    public IntegrationRepository(ApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<UserIntegration?> GetByUserIdAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        return await _context.UserIntegrations
            .FirstOrDefaultAsync(i => i.UserId == userId, cancellationToken);
    }

    /// <summary>
    /// On update, all three key fields are copied as given, so a null incoming key clears a stored
    /// one. The caller gets back the tracked existing entity, not the argument, and any other
    /// fields on the argument are ignored.
    /// </summary>
    public async Task<UserIntegration> UpsertAsync(UserIntegration integration, CancellationToken cancellationToken = default)
    {
        var existing = await _context.UserIntegrations
            .FirstOrDefaultAsync(i => i.UserId == integration.UserId, cancellationToken);

        if (existing is null)
        {
            await _context.UserIntegrations.AddAsync(integration, cancellationToken);
            return integration;
        }

        existing.GeminiApiKeyEnc = integration.GeminiApiKeyEnc;
        existing.OpenAiApiKeyEnc = integration.OpenAiApiKeyEnc;
        existing.ClaudeApiKeyEnc = integration.ClaudeApiKeyEnc;
        existing.PreferredAiProvider = integration.PreferredAiProvider;
        existing.PreferredAiModel = integration.PreferredAiModel;
        existing.UpdatedAt = DateTime.UtcNow;
        _context.Entry(existing).State = Microsoft.EntityFrameworkCore.EntityState.Modified;

        return existing;
    }
}
