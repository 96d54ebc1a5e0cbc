using FluentValidation;

namespace MeldaRo.Application.Features.Folders.Commands.CreateFolder;

public class CreateFolderValidator : AbstractValidator<CreateFolderCommand>
{
    public CreateFolderValidator()
    {
        // A null, empty or all-whitespace name fails; 200 is the column's length.
        RuleFor(x => x.Name).NotEmpty().WithMessage("Name is required.").MaximumLength(200);
    }
}
