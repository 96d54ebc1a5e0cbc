/*
 * Rewrites the sort order of a user's template files from a requested list of file ids, then saves
 * once. Listed files take their list position, and the rest follow by their old sort order, then
 * by name.
 */
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Domain.Interfaces;
using MediatR;

namespace MeldaRo.Application.Features.Templates.Commands.ReorderTemplateFiles;

/// <summary>Assigns SortOrder: files listed in FileIds get 0..n-1, any others follow (stable).</summary>
public class ReorderTemplateFilesHandler : IRequestHandler<ReorderTemplateFilesCommand>
{
    private readonly IUnitOfWork _unitOfWork;

    public ReorderTemplateFilesHandler(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    public async Task Handle(ReorderTemplateFilesCommand request, CancellationToken cancellationToken)
    {
        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken)
            ?? throw new NotFoundException(nameof(Domain.Entities.TemplatePackage), request.TemplateId);

        // Another user's template raises the same not-found error as a missing one.
        if (template.UserId != request.UserId)
            throw new NotFoundException(nameof(Domain.Entities.TemplatePackage), request.TemplateId);

        var files = template.TemplateFiles.ToDictionary(f => f.Id);
        for (var i = 0; i < request.FileIds.Count; i++)
        {
            // Ids not in this template are skipped but still use up their index, and a repeated id
            // keeps its last index. For [A, X, B] with X unknown, A gets 0 and B gets 2.
            if (files.TryGetValue(request.FileIds[i], out var file))
                file.SortOrder = i;
        }

        // Counting starts at the list length, not at the number of matched files, so with [A, X,
        // B] the first unlisted file gets 3.
        var nextSortOrder = request.FileIds.Count;
        foreach (var file in template.TemplateFiles.Where(f => !request.FileIds.Contains(f.Id))
                     .OrderBy(f => f.SortOrder).ThenBy(f => f.OriginalName))
        {
            file.SortOrder = nextSortOrder++;
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
