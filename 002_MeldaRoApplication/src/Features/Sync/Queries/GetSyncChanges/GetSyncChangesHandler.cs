using AutoMapper;
using MediatR;
using MeldaRo.Application.DTOs.Sync;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Sync.Queries.GetSyncChanges;

public class GetSyncChangesHandler : IRequestHandler<GetSyncChangesQuery, SyncChangesDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;

    public GetSyncChangesHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<SyncChangesDto> Handle(GetSyncChangesQuery request, CancellationToken cancellationToken)
    {
        var templateEntities = await _unitOfWork.Templates.GetUpdatedSinceAsync(request.UserId, request.Since, cancellationToken);
        var documentEntities = await _unitOfWork.Documents.GetUpdatedSinceAsync(request.UserId, request.Since, cancellationToken);

        var templateDtos = _mapper.Map<List<DTOs.Templates.TemplateDto>>(templateEntities);
        var documentDtos = _mapper.Map<List<DTOs.Documents.DocumentDto>>(documentEntities);

        return new SyncChangesDto
        {
            ServerTime = DateTime.UtcNow,
            Templates = templateDtos,
            Documents = documentDtos
        };
    }
}
