using FluentValidation;

namespace MeldaRo.Application.Features.Integrations.Commands.SaveGeminiKey;

public class SaveGeminiKeyValidator : AbstractValidator<SaveGeminiKeyCommand>
{
    public SaveGeminiKeyValidator()
    {
        // A null, empty or all-whitespace key fails here.
        RuleFor(x => x.ApiKey).NotEmpty().WithMessage("ApiKey is required.");
    }
}
