/*
 * Returns one template package, with its files and fields loaded and mapped to a TemplateDto, but
 * only to the user who owns it.
 */
using AutoMapper;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Templates.Queries.GetTemplateById;

public class GetTemplateByIdHandler : IRequestHandler<GetTemplateByIdQuery, TemplateDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;

    public GetTemplateByIdHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<TemplateDto> Handle(GetTemplateByIdQuery request, CancellationToken cancellationToken)
    {
        // An unknown id throws here, and the ownership check below throws the same error for
        // another user's package.
        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.Id, cancellationToken)
            ?? throw new NotFoundException("TemplatePackage", request.Id);

        if (template.UserId != request.UserId)
            throw new NotFoundException("TemplatePackage", request.Id); // security: don't reveal existence

        return _mapper.Map<TemplateDto>(template);
    }
}
