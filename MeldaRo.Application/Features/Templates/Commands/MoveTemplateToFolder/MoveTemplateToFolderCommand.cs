/*
 * Moves a user's template into one of their folders, or out of any folder when FolderId is null.
 * The handler loads the template, then the folder if one is given, and rejects either with
 * NotFoundException when it is missing or owned by another user. Only after both checks pass does
 * it set the template's FolderId, save, and map the result to a DTO.
 */
using MediatR;
using AutoMapper;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Application.Common.Exceptions;

namespace MeldaRo.Application.Features.Templates.Commands.MoveTemplateToFolder;

public record MoveTemplateToFolderCommand(
    Guid TemplateId,
    Guid UserId,
    Guid? FolderId
) : IRequest<TemplateDto>;

public class MoveTemplateToFolderHandler : IRequestHandler<MoveTemplateToFolderCommand, TemplateDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;

    public MoveTemplateToFolderHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<TemplateDto> Handle(MoveTemplateToFolderCommand request, CancellationToken cancellationToken)
    {
        var template = await _unitOfWork.Templates.GetByIdAsync(request.TemplateId, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.TemplatePackage), request.TemplateId);

        // Another user's template is reported as not found, the same as a missing one.
        if (template.UserId != request.UserId)
        {
            throw new NotFoundException(nameof(Domain.Entities.TemplatePackage), request.TemplateId);
        }

        if (request.FolderId.HasValue)
        {
            var folder = await _unitOfWork.Folders.GetByIdAsync(request.FolderId.Value, cancellationToken);
            if (folder == null || folder.UserId != request.UserId)
            {
                throw new NotFoundException(nameof(Domain.Entities.TemplateFolder), request.FolderId.Value);
            }
        }

        template.FolderId = request.FolderId;
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return _mapper.Map<TemplateDto>(template);
    }
}
