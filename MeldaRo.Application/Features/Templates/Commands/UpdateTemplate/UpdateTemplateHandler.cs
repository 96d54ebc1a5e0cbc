/*
 * Renames or redescribes a template that the user owns. Null fields are skipped, a given Name is
 * trimmed before it is stored, and the change is saved and mapped back to TemplateDto. The
 * validator checks Name only when one is given.
 */
using AutoMapper;
using FluentValidation;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Templates.Commands.UpdateTemplate;

public class UpdateTemplateHandler : IRequestHandler<UpdateTemplateCommand, TemplateDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;

    public UpdateTemplateHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<TemplateDto> Handle(UpdateTemplateCommand request, CancellationToken cancellationToken)
    {
        var template = await _unitOfWork.Templates.GetByIdAsync(request.Id, cancellationToken);
        // Someone else's template throws the same NotFoundException as a missing one.
        if (template is null || template.UserId != request.UserId)
            throw new NotFoundException(nameof(TemplatePackage), request.Id);

        if (request.Name is not null)
            template.Name = request.Name.Trim();
        if (request.Description is not null)
            template.Description = request.Description;

        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return _mapper.Map<TemplateDto>(template);
    }
}

public class UpdateTemplateValidator : AbstractValidator<UpdateTemplateCommand>
{
    public UpdateTemplateValidator()
    {
        // When skips the rule for a null Name, so an update of only the description passes; an
        // empty string is not null and fails NotEmpty.
        RuleFor(x => x.Name).NotEmpty().WithMessage("Name must not be empty.").MaximumLength(200)
            .When(x => x.Name is not null);
    }
}
