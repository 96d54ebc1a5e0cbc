/*
 * Loads the caller's template package with its fields, sets each listed field's SortOrder to its
 * position in the request, and saves once.
 */
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Templates.Commands.ReorderFields;

public class ReorderFieldsHandler : IRequestHandler<ReorderFieldsCommand>
{
    private readonly IUnitOfWork _unitOfWork;

    public ReorderFieldsHandler(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    public async Task Handle(ReorderFieldsCommand request, CancellationToken cancellationToken)
    {
        var package = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken);

        // Another user's template answers the same 404 as a missing one.
        if (package is null || package.UserId != request.UserId)
            throw new NotFoundException("TemplatePackage", request.TemplateId);

        var byId = package.TemplateFields.ToDictionary(f => f.Id);

        // SortOrder is the list index, so IDs not in the package are skipped but still use up a
        // slot: [B, X, A] with X unknown gives B=0, A=2; a repeated ID keeps its last index.
        for (int i = 0; i < request.FieldIds.Count; i++)
        {
            if (byId.TryGetValue(request.FieldIds[i], out var field))
                field.SortOrder = i;
        }

        // Only SortOrder changes are saved here.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
