/*
 * Builds a sync delta for one user. The templates and documents changed since the client's
 * timestamp are loaded and mapped to DTOs. They are returned with the server time taken before the
 * queries.
 */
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
        // Taken before the queries, so a change saved while they run falls after it and comes
        // with the next sync.
        var serverTime = DateTime.UtcNow;
        // The two loads run one after the other on the same unit of work, not in parallel, and
        // each gets the same user and Since.
        var templateEntities = await _unitOfWork.Templates.GetUpdatedSinceAsync(request.UserId, request.Since, cancellationToken);
        var documentEntities = await _unitOfWork.Documents.GetUpdatedSinceAsync(request.UserId, request.Since, cancellationToken);

        var templateDtos = _mapper.Map<List<DTOs.Templates.TemplateDto>>(templateEntities);
        var documentDtos = _mapper.Map<List<DTOs.Documents.DocumentDto>>(documentEntities);

        return new SyncChangesDto
        {
            ServerTime = serverTime,
            Templates = templateDtos,
            Documents = documentDtos
        };
    }
}
