using System.Text.Json;

namespace MeldaRo.Application.DTOs.Documents;

/// <summary>
/// Values keyed by field key (any casing); each value is stored as its raw JSON.
/// </summary>
public class SaveFieldValuesDto
{
    public Dictionary<string, JsonElement> FieldValues { get; set; } = new();
}
