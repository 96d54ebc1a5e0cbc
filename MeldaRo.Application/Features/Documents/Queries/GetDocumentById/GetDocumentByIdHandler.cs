/*
 * Loads one document with its field values and maps it to a DocumentDto, but only after confirming
 * that the requesting user owns it.
 */
using AutoMapper;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Documents;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Documents.Queries.GetDocumentById;

public class GetDocumentByIdHandler : IRequestHandler<GetDocumentByIdQuery, DocumentDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;

    public GetDocumentByIdHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<DocumentDto> Handle(GetDocumentByIdQuery request, CancellationToken cancellationToken)
    {
        var document = await _unitOfWork.Documents.GetWithFieldValuesAsync(request.Id, cancellationToken);

        // A missing document and one owned by another user raise the same NotFoundException, so a
        // caller cannot tell the two cases apart.
        if (document is null || document.UserId != request.UserId)
            throw new NotFoundException(nameof(DocumentPackage), request.Id);

        return _mapper.Map<DocumentDto>(document);
    }
}
