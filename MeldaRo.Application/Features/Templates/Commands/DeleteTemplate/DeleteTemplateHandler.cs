/*
 * Deletes a user's template package together with every document package built from it, then
 * commits both in one save. The handler loads the template and checks ownership. It then hands
 * removal to a helper that only queues deletes on the unit of work, so nothing is written until
 * SaveChangesAsync runs.
 */
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Templates.Commands.DeleteTemplate;

public class DeleteTemplateHandler : IRequestHandler<DeleteTemplateCommand>
{
    private readonly IUnitOfWork _unitOfWork;

    public DeleteTemplateHandler(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    public async Task Handle(DeleteTemplateCommand request, CancellationToken cancellationToken)
    {
        var template = await _unitOfWork.Templates.GetByIdAsync(request.Id, cancellationToken)
            ?? throw new NotFoundException(nameof(TemplatePackage), request.Id);

        // A template owned by another user raises the same NotFoundException as a missing one, so
        // the two cases look identical to callers.
        if (template.UserId != request.UserId)
            throw new NotFoundException(nameof(TemplatePackage), request.Id);

        var allDocuments = await _unitOfWork.Documents.GetAllAsync(cancellationToken);
        await TemplateDeletionHelper.QueueDeleteAsync(_unitOfWork, template, allDocuments, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }
}

internal static class TemplateDeletionHelper
{
    public static async Task QueueDeleteAsync(
        IUnitOfWork unitOfWork,
        MeldaRo.Domain.Entities.TemplatePackage template,
        IReadOnlyList<MeldaRo.Domain.Entities.DocumentPackage> allDocuments,
        CancellationToken cancellationToken)
    {
        // Documents are matched in memory on TemplatePackageId. Their deletes are queued before
        // the template's delete, all within the caller's save.
        var affected = allDocuments.Where(d => d.TemplatePackageId == template.Id).ToList();
        foreach (var document in affected)
            await unitOfWork.Documents.DeleteAsync(document, cancellationToken);
        await unitOfWork.Templates.DeleteAsync(template, cancellationToken);
    }
}
