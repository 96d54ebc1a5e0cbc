namespace MeldaRo.Application.Features.Templates.Commands.AnalyzeTemplate;

/// <summary>
/// What an analyze run looks for: {key} markers, fill-in blanks (candidates), coloured text, AI
/// suggestions, or markers and AI together.
/// </summary>
public enum AnalyzeMode
{
    Markup,
    Candidate,
    ColoredText,
    Ai,
    Both
}
