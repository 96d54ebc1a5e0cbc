/*
 * Reports whether an AI test succeeded, with an optional error message.
 */
namespace MeldaRo.Application.DTOs.Integrations;

public record AiTestResultDto(bool Success, string? ErrorMessage);
