/*
 * Returns the output records of one document package as DTOs, and only to the user who owns that
 * package. The package is loaded first purely for the ownership check. Its outputs are then
 * fetched by the same id in a second repository call and mapped as a list.
 */
using AutoMapper;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Documents;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces;
using MeldaRo.Domain.Interfaces.Repositories;

namespace MeldaRo.Application.Features.Documents.Queries.GetDocumentOutputs;

public class GetDocumentOutputsHandler : IRequestHandler<GetDocumentOutputsQuery, List<DocumentOutputDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;

    public GetDocumentOutputsHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<List<DocumentOutputDto>> Handle(GetDocumentOutputsQuery request, CancellationToken cancellationToken)
    {
        // Verify ownership
        var document = await _unitOfWork.Documents.GetByIdAsync(request.DocumentId, cancellationToken);
        // Absent and foreign documents throw the same NotFoundException, so the outputs query
        // never runs for them.
        if (document is null || document.UserId != request.UserId)
            throw new NotFoundException(nameof(DocumentPackage), request.DocumentId);

        // Get all outputs for this document package
        var outputs = await _unitOfWork.Documents.GetOutputsAsync(request.DocumentId, cancellationToken);

        return _mapper.Map<List<DocumentOutputDto>>(outputs);
    }
}
