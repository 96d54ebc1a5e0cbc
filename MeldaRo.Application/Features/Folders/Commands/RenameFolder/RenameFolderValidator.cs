using FluentValidation;

namespace MeldaRo.Application.Features.Folders.Commands.RenameFolder;

public class RenameFolderValidator : AbstractValidator<RenameFolderCommand>
{
    public RenameFolderValidator()
    {
        // A null, empty or all-whitespace name fails; 200 is the column's length.
        RuleFor(x => x.Name).NotEmpty().WithMessage("Name is required.").MaximumLength(200);
    }
}
