/*
 * Stores one user's AI settings: an API key string for each of the three providers, plus a
 * preferred provider and model.
 */
using MeldaRo.Domain.Common;
using MeldaRo.Domain.Enums;

namespace MeldaRo.Domain.Entities;

/// <summary>
/// Derives from BaseEntity rather than AuditableEntity, so it has timestamps but no CreatedBy or
/// UpdatedBy.
/// </summary>
public class UserIntegration : BaseEntity
{
    public Guid UserId { get; set; }
    public string? GeminiApiKeyEnc { get; set; }
    public string? OpenAiApiKeyEnc { get; set; }
    public string? ClaudeApiKeyEnc { get; set; }
    /// <summary>
    /// Held as a string, not as the AiProvider enum.
    /// </summary>
    public string? PreferredAiProvider { get; set; }
    public string? PreferredAiModel { get; set; }

    // Navigation
    public User User { get; set; } = null!;
}
