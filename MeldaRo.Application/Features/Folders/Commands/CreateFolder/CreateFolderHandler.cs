/*
 * Creates a template folder for a user, optionally under an existing parent, and returns it as a
 * DTO. The user's folders are read once, both to validate the parent and to choose the new
 * folder's sort position, before the folder is added and saved.
 */
using AutoMapper;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Folders.Commands.CreateFolder;

public class CreateFolderHandler : IRequestHandler<CreateFolderCommand, TemplateFolderDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;

    public CreateFolderHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<TemplateFolderDto> Handle(CreateFolderCommand request, CancellationToken cancellationToken)
    {
        // Place new folder after all of the user's existing folders
        var existingFolders = await _unitOfWork.Folders.GetByUserIdAsync(request.UserId, cancellationToken);
        // SortOrder is the count of all the user's folders across every parent, not the count for
        // one parent. With 3 existing folders, the new one gets 3.
        var folderCount = existingFolders.Count;

        // A parent id that is not among this user's folders, including a folder owned by another
        // user, is reported as not found.
        if (request.ParentId.HasValue && !existingFolders.Any(f => f.Id == request.ParentId.Value))
            throw new NotFoundException(nameof(TemplateFolder), request.ParentId.Value);

        var folder = new TemplateFolder
        {
            UserId = request.UserId,
            Name = request.Name,
            ParentId = request.ParentId,
            SortOrder = folderCount
        };

        await _unitOfWork.Folders.CreateAsync(folder, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return _mapper.Map<TemplateFolderDto>(folder);
    }
}
