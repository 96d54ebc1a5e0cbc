/*
 * Writes a document's field values, keyed by template field key, after checking ownership and that
 * every key names a live field of the document's template. All unknown keys are reported together
 * in one ValidationException before anything changes. A known key updates the value row already
 * linked to its field or adds a new one. A single save commits them, and the loaded document is
 * then mapped back.
 */
using AutoMapper;
using FluentValidation.Results;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Documents;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Documents.Commands.SaveFieldValues;

public class SaveFieldValuesHandler : IRequestHandler<SaveFieldValuesCommand, DocumentDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;

    public SaveFieldValuesHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<DocumentDto> Handle(SaveFieldValuesCommand request, CancellationToken cancellationToken)
    {
        var document = await _unitOfWork.Documents.GetWithFieldValuesAsync(request.DocumentId, cancellationToken);
        if (document is null || document.UserId != request.UserId)
            throw new NotFoundException(nameof(DocumentPackage), request.DocumentId);

        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(document.TemplatePackageId, cancellationToken)
            ?? throw new NotFoundException(nameof(TemplatePackage), document.TemplatePackageId);
        // Keys match the template's live fields ignoring case, as export and bulk create match them.
        var fieldsByKey = template.TemplateFields.Where(f => !f.IsArchived)
            .ToDictionary(f => f.FieldKey, StringComparer.OrdinalIgnoreCase);

        var unknown = request.FieldValues.Keys.Where(k => !fieldsByKey.ContainsKey(k)).ToList();
        if (unknown.Count > 0)
            throw new ValidationException(unknown.Select(k => new ValidationFailure(k, $"Field '{k}' does not exist in this template.")));

        foreach (var (key, value) in request.FieldValues)
        {
            var field = fieldsByKey[key];
            // Matching is by field id against the values loaded with the document, so an existing
            // value row is overwritten rather than a second one added for the same field.
            var existing = document.FieldValues.FirstOrDefault(v => v.TemplateFieldId == field.Id);
            if (existing is not null)
            {
                // GetRawText keeps the JSON exactly as sent: a string value is stored with its
                // quotes, as "\"abc\"", a number as 42, and null as the literal null.
                existing.ValueJson = value.GetRawText();
                continue;
            }
            await _unitOfWork.Documents.AddFieldValueAsync(new DocumentFieldValue
            {
                DocumentPackageId = document.Id,
                TemplateFieldId = field.Id,
                ValueJson = value.GetRawText(),
            }, cancellationToken);
        }

        // The new values join document.FieldValues once tracked, so the document maps whole.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return _mapper.Map<DocumentDto>(document);
    }
}
