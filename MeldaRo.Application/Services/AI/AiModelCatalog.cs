/*
 * Holds a fixed, in-memory list of selectable AI models, each tagged with its provider, a tier
 * label and input and output prices per 1M. Lookups filter this one list by provider or model id.
 * GetDefaultModel returns an id that is hard-coded separately from the list. For each of the three
 * named providers, that id matches a "budget" entry in the list.
 */
using MeldaRo.Domain.Enums;

namespace MeldaRo.Application.Services.AI;

public static class AiModelCatalog
{
    /// <summary>
    /// Among the listed entries, Tier is always one of "budget", "balanced" or "powerful".
    /// </summary>
    public record AiModelInfo(string ModelId, string DisplayName, AiProvider Provider,
        string Tier, decimal InputPricePer1M, decimal OutputPricePer1M);

    private static readonly List<AiModelInfo> Models = new()
    {
        // Gemini
        new("gemini-2.5-flash-lite", "Gemini 2.5 Flash Lite", AiProvider.Gemini, "budget", 0.10m, 0.40m),
        new("gemini-2.5-flash",      "Gemini 2.5 Flash",      AiProvider.Gemini, "balanced", 0.30m, 2.50m),
        new("gemini-3.1-flash-lite-preview", "Gemini 3.1 Flash Lite", AiProvider.Gemini, "budget", 0.25m, 1.50m),
        new("gemini-2.5-pro",        "Gemini 2.5 Pro",        AiProvider.Gemini, "powerful", 1.25m, 10.00m),
        new("gemini-3-flash-preview","Gemini 3 Flash",        AiProvider.Gemini, "balanced", 0.50m, 3.00m),
        new("gemini-3.1-pro-preview","Gemini 3.1 Pro",        AiProvider.Gemini, "powerful", 2.00m, 12.00m),

        // OpenAI
        new("gpt-4o-mini",           "GPT-4o mini",           AiProvider.OpenAI, "budget", 0.15m, 0.60m),
        new("gpt-4o",                "GPT-4o",                AiProvider.OpenAI, "powerful", 2.50m, 10.00m),

        // Anthropic
        new("claude-haiku-4-5-20251001", "Claude Haiku 4.5",  AiProvider.Claude, "budget", 0.80m, 4.00m),
        new("claude-sonnet-4-6",         "Claude Sonnet 4.6", AiProvider.Claude, "balanced", 3.00m, 15.00m),
        new("claude-opus-4-6",           "Claude Opus 4.6",   AiProvider.Claude, "powerful", 15.00m, 75.00m),
    };

    /// <summary>
    /// No copy is made, so every caller sees the same list instance.
    /// </summary>
    public static IReadOnlyList<AiModelInfo> GetAll() => Models;

    /// <summary>
    /// Builds a new list on each call; a provider with no entries gets an empty list.
    /// </summary>
    public static IReadOnlyList<AiModelInfo> GetByProvider(AiProvider provider) =>
        Models.Where(m => m.Provider == provider).ToList();

    /// <summary>
    /// Both the provider and the id must match, and string == compares ordinally with case
    /// sensitivity. For example, "GPT-4o" fails, and so does "gpt-4o" under Gemini.
    /// </summary>
    public static bool IsValidModel(AiProvider provider, string modelId) =>
        Models.Any(m => m.Provider == provider && m.ModelId == modelId);

    /// <summary>
    /// Any provider value not named here falls back to the Gemini default.
    /// </summary>
    public static string GetDefaultModel(AiProvider provider) => provider switch
    {
        AiProvider.Gemini    => "gemini-2.5-flash-lite",
        AiProvider.OpenAI    => "gpt-4o-mini",
        AiProvider.Claude    => "claude-haiku-4-5-20251001",
        _ => "gemini-2.5-flash-lite"
    };
}
