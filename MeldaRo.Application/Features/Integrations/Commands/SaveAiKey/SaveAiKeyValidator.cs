/*
 * Requires a SaveAiKeyCommand's ApiKey to be present; FluentValidation's NotEmpty rejects null,
 * empty and whitespace-only strings.
 */
using FluentValidation;

namespace MeldaRo.Application.Features.Integrations.Commands.SaveAiKey;

public class SaveAiKeyValidator : AbstractValidator<SaveAiKeyCommand>
{
    public SaveAiKeyValidator()
    {
        RuleFor(x => x.ApiKey)
            .NotEmpty().WithMessage("ApiKey is required.");
    }
}
