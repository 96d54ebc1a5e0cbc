/*
 * Renames a user's document and returns it mapped to a DocumentDto, with UpdateDocumentValidator
 * checking the name first. Another user's document is treated as missing. The name is trimmed, and
 * the save runs even when Name is null and nothing changes.
 */
using AutoMapper;
using FluentValidation;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Documents;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Documents.Commands.UpdateDocument;

public class UpdateDocumentHandler : IRequestHandler<UpdateDocumentCommand, DocumentDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;

    public UpdateDocumentHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<DocumentDto> Handle(UpdateDocumentCommand request, CancellationToken cancellationToken)
    {
        var document = await _unitOfWork.Documents.GetWithFieldValuesAsync(request.Id, cancellationToken);
        if (document is null || document.UserId != request.UserId)
            throw new NotFoundException(nameof(DocumentPackage), request.Id);

        if (request.Name is not null)
            document.Name = request.Name.Trim();

        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return _mapper.Map<DocumentDto>(document);
    }
}

public class UpdateDocumentValidator : AbstractValidator<UpdateDocumentCommand>
{
    public UpdateDocumentValidator()
    {
        // When applies to the whole chain, so a null Name skips both rules; an all-whitespace Name
        // fails NotEmpty.
        RuleFor(x => x.Name).NotEmpty().WithMessage("Name must not be empty.").MaximumLength(200)
            .When(x => x.Name is not null);
    }
}
