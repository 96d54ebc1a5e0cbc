/*
 * Lists a template package's fields as DTOs for the package's owner, leaving out archived fields
 * and ordering the rest by their sort order.
 */
using AutoMapper;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Templates.Queries.GetTemplateFields;

public class GetTemplateFieldsHandler : IRequestHandler<GetTemplateFieldsQuery, List<TemplateFieldDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;

    public GetTemplateFieldsHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<List<TemplateFieldDto>> Handle(GetTemplateFieldsQuery request, CancellationToken cancellationToken)
    {
        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(
            request.TemplatePackageId, cancellationToken);

        // A null package and a package owned by someone else throw the same not-found error, so
        // callers cannot tell the two apart.
        if (template == null || template.UserId != request.UserId)
            throw new NotFoundException("TemplatePackage", request.TemplatePackageId);

        // OrderBy is stable, so fields that share a SortOrder keep their loaded order; if every
        // field is archived, the result is an empty list.
        var fields = template.TemplateFields
            .Where(f => !f.IsArchived)
            .OrderBy(f => f.SortOrder)
            .ToList();

        return _mapper.Map<List<TemplateFieldDto>>(fields);
    }
}
