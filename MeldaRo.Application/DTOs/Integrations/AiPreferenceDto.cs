/*
 * Carries a user's chosen AI provider together with a model identifier.
 */
namespace MeldaRo.Application.DTOs.Integrations;

public record AiPreferenceDto(string Provider, string ModelId);
