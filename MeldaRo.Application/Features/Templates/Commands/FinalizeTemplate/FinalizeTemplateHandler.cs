/*
 * Finalizes a template. After the ownership check, the template must be in Review status and have
 * at least one field; otherwise a ConflictException is raised. The status is then set to Active
 * and saved, and the template is mapped to a TemplateDto.
 */
using AutoMapper;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Enums;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Templates.Commands.FinalizeTemplate;

public class FinalizeTemplateHandler : IRequestHandler<FinalizeTemplateCommand, TemplateDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;

    public FinalizeTemplateHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<TemplateDto> Handle(FinalizeTemplateCommand request, CancellationToken cancellationToken)
    {
        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken)
            ?? throw new NotFoundException(nameof(TemplatePackage), request.TemplateId);

        // Another user's template is reported as not found, just like an unknown id.
        if (template.UserId != request.UserId)
            throw new NotFoundException(nameof(TemplatePackage), request.TemplateId);

        if (template.Status != TemplateStatus.Review)
            throw new ConflictException($"Template must be in Review status to finalize. Current status: {template.Status}");

        // The fields are loaded along with the template by GetWithFilesAndFieldsAsync. An empty
        // list blocks finalizing, and the message points the user to Analyze.
        if (!template.TemplateFields.Any())
            throw new ConflictException("Template has no fields. Run Analyze first.");

        // Only Review moves to Active. The change is saved before mapping, so the returned DTO
        // shows Active.
        template.Status = TemplateStatus.Active;
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return _mapper.Map<TemplateDto>(template);
    }
}
