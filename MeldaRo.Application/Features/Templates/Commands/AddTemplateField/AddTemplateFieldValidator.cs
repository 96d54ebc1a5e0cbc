/*
 * Checks an AddTemplateFieldCommand, requiring a non-empty FieldKey and DefaultLabel within length
 * limits, and an identifier-style FieldKey.
 */
using FluentValidation;

namespace MeldaRo.Application.Features.Templates.Commands.AddTemplateField;

public class AddTemplateFieldValidator : AbstractValidator<AddTemplateFieldCommand>
{
    public AddTemplateFieldValidator()
    {
        // The pattern needs a leading ASCII letter, so "total_2" passes while "2total" and
        // "total-2" fail.
        RuleFor(x => x.FieldKey)
            .NotEmpty()
            .WithMessage("FieldKey is required.")
            .MaximumLength(100)
            .WithMessage("FieldKey must not exceed 100 characters.")
            .Matches("^[a-zA-Z][a-zA-Z0-9_]*$")
            .WithMessage("FieldKey must start with a letter and contain only letters, digits, and underscores.");

        // DefaultLabel has no character pattern, only presence and a 200-character cap.
        RuleFor(x => x.DefaultLabel)
            .NotEmpty()
            .WithMessage("DefaultLabel is required.")
            .MaximumLength(200)
            .WithMessage("DefaultLabel must not exceed 200 characters.");
    }
}
