namespace MeldaRo.Application.DTOs.Integrations;

/// <summary>
/// A price of 2.5 per 1M tokens means 0.0000025 dollars for each single token.
/// </summary>
public class AiModelDto
{
    public string ModelId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    public string Tier { get; set; } = string.Empty; // "budget", "balanced" or "powerful"
    /// <summary>Giá token $/1M — input và output (0 nếu model không có trong bảng giá).</summary>
    public decimal InputPricePer1M { get; set; }
    public decimal OutputPricePer1M { get; set; }
}
