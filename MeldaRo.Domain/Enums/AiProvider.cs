/*
 * Lists the three AI providers that an IAiAnalyzerService implementation can report.
 */
namespace MeldaRo.Domain.Enums;

public enum AiProvider
{
    Gemini,
    OpenAI,
    Claude
}
