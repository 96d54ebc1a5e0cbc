/*
 * Reports which AI provider keys exist, as flags only, plus the optional preferred provider and
 * model.
 */
namespace MeldaRo.Application.DTOs.Integrations;

public class IntegrationStatusDto
{
    public bool HasGeminiKey { get; set; }
    public bool HasOpenAiKey { get; set; }
    public bool HasClaudeKey { get; set; }
    public string? PreferredAiProvider { get; set; }
    public string? PreferredAiModel { get; set; }
}
