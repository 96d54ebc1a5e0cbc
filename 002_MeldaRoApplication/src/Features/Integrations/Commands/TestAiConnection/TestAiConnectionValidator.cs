using FluentValidation;

namespace MeldaRo.Application.Features.Integrations.Commands.TestAiConnection;

public class TestAiConnectionValidator : AbstractValidator<TestAiConnectionCommand>
{
    public TestAiConnectionValidator()
    {
        // NotEmpty rejects a null, empty or whitespace-only key and reports this message.
        RuleFor(x => x.ApiKey).NotEmpty().WithMessage("ApiKey is required.");
    }
}
