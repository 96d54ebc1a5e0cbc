/*
 * Returns the files of one template package owned by the requesting user, mapped to DTOs; a
 * missing package and one owned by someone else both raise the same NotFound.
 */
using AutoMapper;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Templates.Queries.GetTemplateFiles;

public class GetTemplateFilesHandler : IRequestHandler<GetTemplateFilesQuery, List<TemplateFileDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;

    public GetTemplateFilesHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<List<TemplateFileDto>> Handle(GetTemplateFilesQuery request, CancellationToken cancellationToken)
    {
        var package = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplatePackageId, cancellationToken);

        if (package is null || package.UserId != request.UserId)
            throw new NotFoundException(nameof(Domain.Entities.TemplatePackage), request.TemplatePackageId);

        // Files are ordered by SortOrder, with OriginalName breaking ties, so two files with order
        // 1 sort alphabetically; inactive files are not filtered out here.
        var files = package.TemplateFiles.OrderBy(f => f.SortOrder).ThenBy(f => f.OriginalName).ToList();
        return _mapper.Map<List<TemplateFileDto>>(files);
    }
}
