/*
 * Adds a field to a template package the caller owns. The package is loaded with its fields, and
 * ownership and key uniqueness are checked. The new field is then queued, saved and mapped back to
 * a DTO.
 */
using AutoMapper;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Exceptions;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Templates.Commands.AddTemplateField;

public class AddTemplateFieldHandler : IRequestHandler<AddTemplateFieldCommand, TemplateFieldDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;

    public AddTemplateFieldHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<TemplateFieldDto> Handle(AddTemplateFieldCommand request, CancellationToken cancellationToken)
    {
        var pkg = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplatePackageId, cancellationToken)
                  ?? throw new NotFoundException(nameof(TemplatePackage), request.TemplatePackageId);

        // A package owned by another user raises the same NotFoundException as a missing one, so
        // callers cannot tell the two apart.
        if (pkg.UserId != request.UserId)
            throw new NotFoundException(nameof(TemplatePackage), request.TemplatePackageId);

        // Keys are compared ignoring case, so adding "Name" fails when "name" exists. The check
        // only sees fields loaded with the package.
        if (pkg.TemplateFields.Any(f => string.Equals(f.FieldKey, request.FieldKey, StringComparison.OrdinalIgnoreCase)))
            throw new DomainException($"Field key '{request.FieldKey}' already exists in this template.");

        // A blank or whitespace-only GroupName is stored as null, and any other value is trimmed,
        // so "  Header " becomes "Header".
        var field = new TemplateField
        {
            TemplatePackageId = request.TemplatePackageId,
            FieldKey = request.FieldKey,
            DefaultLabel = request.DefaultLabel,
            FieldType = request.FieldType,
            IsRequired = request.IsRequired,
            IsRepeatable = request.IsRepeatable,
            SortOrder = request.SortOrder,
            GroupName = string.IsNullOrWhiteSpace(request.GroupName) ? null : request.GroupName.Trim(),
        };

        await _unitOfWork.Templates.AddFieldAsync(field, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return _mapper.Map<TemplateFieldDto>(field);
    }
}
