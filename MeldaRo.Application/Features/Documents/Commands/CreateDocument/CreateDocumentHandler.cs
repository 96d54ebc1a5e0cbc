/*
 * Creates a draft document. It first checks that the caller owns the template, then checks the
 * user's document allowance, and saves and maps the new entity. The validator below runs in
 * ValidationBehaviour before Handle, so a bad name never reaches the database.
 */
using AutoMapper;
using FluentValidation;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Documents;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Enums;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Documents.Commands.CreateDocument;

public class CreateDocumentHandler : IRequestHandler<CreateDocumentCommand, DocumentDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;

    public CreateDocumentHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<DocumentDto> Handle(CreateDocumentCommand request, CancellationToken cancellationToken)
    {
        var template = await _unitOfWork.Templates.GetByIdAsync(request.TemplatePackageId, cancellationToken);
        // A template owned by someone else answers the same 404 as a missing one.
        if (template is null || template.UserId != request.UserId)
            throw new NotFoundException(nameof(TemplatePackage), request.TemplatePackageId);

        // The plan's document allowance: a user already at QuotaDocumentsMax is refused.
        var user = await _unitOfWork.Users.GetByIdAsync(request.UserId, cancellationToken)
            ?? throw new NotFoundException(nameof(User), request.UserId);
        var used = await _unitOfWork.Documents.CountByUserIdAsync(request.UserId, cancellationToken: cancellationToken);
        // With QuotaDocumentsMax 5, a user holding 5 documents is refused with 402, while a user
        // holding 4 may create a fifth.
        if (used >= user.QuotaDocumentsMax)
            throw new QuotaExceededException(
                $"Document limit reached ({user.QuotaDocumentsMax}).", "document_quota", used, user.QuotaDocumentsMax);

        var document = new DocumentPackage
        {
            UserId = request.UserId,
            TemplatePackageId = request.TemplatePackageId,
            Name = request.Name.Trim(),
            Status = DocumentStatus.Draft,
        };
        await _unitOfWork.Documents.AddAsync(document, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return _mapper.Map<DocumentDto>(document);
    }
}

public class CreateDocumentValidator : AbstractValidator<CreateDocumentCommand>
{
    public CreateDocumentValidator()
    {
        // NotEmpty also refuses a whitespace-only name, so trimming never stores an empty name.
        RuleFor(x => x.Name).NotEmpty().WithMessage("Name is required.").MaximumLength(200);
    }
}
