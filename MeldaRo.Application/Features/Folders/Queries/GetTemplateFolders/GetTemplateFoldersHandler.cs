/*
 * Answers a user's folder-list query by asking the unit of work's folder repository for that
 * user's folders, then mapping the whole collection to TemplateFolderDto with AutoMapper; nothing
 * is changed or saved.
 */
using AutoMapper;
using MediatR;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Folders.Queries.GetTemplateFolders;

/// <summary>
/// Returns all template folders for the specified user, mapped to
/// TemplateFolderDto.
/// </summary>
public class GetTemplateFoldersHandler : IRequestHandler<GetTemplateFoldersQuery, List<TemplateFolderDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;

    public GetTemplateFoldersHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<List<TemplateFolderDto>> Handle(GetTemplateFoldersQuery request, CancellationToken cancellationToken)
    {
        var folders = await _unitOfWork.Folders.GetByUserIdAsync(request.UserId, cancellationToken);
        // Mapping the list as a whole gives one DTO per loaded folder, in the order the repository
        // returned them.
        return _mapper.Map<List<TemplateFolderDto>>(folders);
    }
}
