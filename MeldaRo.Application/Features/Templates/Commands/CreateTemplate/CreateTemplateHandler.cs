/*
 * Creates a template for a user after two checks: a given folder must exist and belong to the
 * user, and the user's current template count must be below QuotaTemplatesMax. The new package is
 * added and saved in one SaveChangesAsync call, then mapped to TemplateDto. The validator requires
 * a non-empty Name of at most 200 characters.
 */
using AutoMapper;
using FluentValidation;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Templates.Commands.CreateTemplate;

public class CreateTemplateHandler : IRequestHandler<CreateTemplateCommand, TemplateDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;

    public CreateTemplateHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<TemplateDto> Handle(CreateTemplateCommand request, CancellationToken cancellationToken)
    {
        if (request.FolderId.HasValue)
        {
            var folder = await _unitOfWork.Folders.GetByIdAsync(request.FolderId.Value, cancellationToken);
            // A folder owned by someone else throws the same NotFoundException as a missing one,
            // so the caller cannot tell the two cases apart.
            if (folder == null || folder.UserId != request.UserId)
                throw new NotFoundException(nameof(TemplateFolder), request.FolderId.Value);
        }

        // The plan's template allowance: a user already at QuotaTemplatesMax is refused.
        var user = await _unitOfWork.Users.GetByIdAsync(request.UserId, cancellationToken)
            ?? throw new NotFoundException(nameof(User), request.UserId);
        var used = await _unitOfWork.Templates.CountByUserIdAsync(request.UserId, cancellationToken: cancellationToken);
        // Example: with QuotaTemplatesMax 5 and 5 templates counted, the sixth is refused; with 4
        // counted the create goes ahead. A maximum of 0 refuses every create.
        if (used >= user.QuotaTemplatesMax)
            throw new QuotaExceededException(
                $"Template limit reached ({user.QuotaTemplatesMax}).", "template_quota", used, user.QuotaTemplatesMax);

        var template = new TemplatePackage
        {
            UserId = request.UserId,
            Name = request.Name.Trim(),
            Description = request.Description,
            FolderId = request.FolderId,
        };
        await _unitOfWork.Templates.AddAsync(template, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return _mapper.Map<TemplateDto>(template);
    }
}

public class CreateTemplateValidator : AbstractValidator<CreateTemplateCommand>
{
    public CreateTemplateValidator()
    {
        RuleFor(x => x.Name).NotEmpty().WithMessage("Name is required.").MaximumLength(200);
    }
}
