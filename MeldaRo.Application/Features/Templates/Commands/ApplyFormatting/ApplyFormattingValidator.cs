/*
 * Checks the shape of an ApplyFormattingCommand: paragraph index and character offset may not be
 * negative, length must be positive, and each color must be null, empty or six-digit hex.
 */
using FluentValidation;

namespace MeldaRo.Application.Features.Templates.Commands.ApplyFormatting;

public class ApplyFormattingValidator : AbstractValidator<ApplyFormattingCommand>
{
    /// <summary>
    /// Anchored at both ends with exactly six hex digits in either case, so "#1a2B3c" passes while
    /// "#FFF" and "1A2B3C" fail.
    /// </summary>
    private const string HexColorPattern = "^#[0-9A-Fa-f]{6}$";

    public ApplyFormattingValidator()
    {
        RuleFor(x => x.ParagraphIndex)
            .GreaterThanOrEqualTo(0)
            .WithMessage("ParagraphIndex must be >= 0.");

        RuleFor(x => x.CharOffset)
            .GreaterThanOrEqualTo(0)
            .WithMessage("CharOffset must be >= 0.");

        RuleFor(x => x.Length)
            .GreaterThan(0)
            .WithMessage("Length must be > 0.");

        RuleFor(x => x.TextColor)
            .Must(BeNullEmptyOrHex)
            .WithMessage("TextColor must be a \"#RRGGBB\" hex string, an empty string (clear), or null.");

        RuleFor(x => x.HighlightColor)
            .Must(BeNullEmptyOrHex)
            .WithMessage("HighlightColor must be a \"#RRGGBB\" hex string, an empty string (clear), or null.");
    }

    /// <summary>
    /// A blank such as " " is neither null nor empty and fails the pattern, so it is rejected
    /// rather than read as a clear.
    /// </summary>
    private static bool BeNullEmptyOrHex(string? color) =>
        color is null or "" ||
        System.Text.RegularExpressions.Regex.IsMatch(color, HexColorPattern);
}
