using AutoMapper;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Folders.Commands.RenameFolder;

/// <summary>
/// Loads the folder by Id, verifies ownership (UserId match), applies the new Name,
/// and returns the mapped TemplateFolderDto. Throws NotFoundException if the folder
/// does not exist or does not belong to the requesting user.
/// </summary>
public class RenameFolderHandler : IRequestHandler<RenameFolderCommand, TemplateFolderDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;

    public RenameFolderHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<TemplateFolderDto> Handle(RenameFolderCommand request, CancellationToken cancellationToken)
    {
        var folder = await _unitOfWork.Folders.GetByIdAsync(request.FolderId, cancellationToken);

        // A missing folder and another user's folder both throw the same NotFoundException, so a
        // caller cannot tell whether a foreign FolderId exists.
        if (folder is null || folder.UserId != request.UserId)
        {
            throw new NotFoundException("TemplateFolder", request.FolderId);
        }

        // Name is stored exactly as given, with no trimming here.
        folder.Name = request.Name;

        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Mapped after saving, so the returned DTO carries the new name.
        return _mapper.Map<TemplateFolderDto>(folder);
    }
}
