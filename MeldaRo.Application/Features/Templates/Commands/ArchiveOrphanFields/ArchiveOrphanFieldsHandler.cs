using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Templates.Commands.ArchiveOrphanFields;

/// <summary>
/// Marks the given field IDs as archived on the template.
/// Safe: skips non-orphan fields (those still present in at least one template file) so this can never silently demote a real field.
/// </summary>
public class ArchiveOrphanFieldsHandler : IRequestHandler<ArchiveOrphanFieldsCommand, int>
{
    private readonly IUnitOfWork _unitOfWork;

    public ArchiveOrphanFieldsHandler(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    public async Task<int> Handle(ArchiveOrphanFieldsCommand request, CancellationToken cancellationToken)
    {
        var template = await _unitOfWork.Templates.GetWithFilesAndFieldsAsync(request.TemplateId, cancellationToken);
        if (template == null)
            throw new NotFoundException("TemplatePackage", request.TemplateId);
        if (template.UserId != request.UserId)
            throw new NotFoundException("TemplatePackage", request.TemplateId);

        // Only fields of this template can be archived; other IDs are skipped.
        var byId = template.TemplateFields.ToDictionary(f => f.Id);
        // A field is live when any file of the template still references it.
        var liveFieldIds = template.TemplateFiles
            .SelectMany(f => f.FileFields)
            .Select(ff => ff.TemplateFieldId)
            .ToHashSet();

        var archived = 0;
        foreach (var id in request.FieldIds)
        {
            if (!byId.TryGetValue(id, out var field)) continue;
            // Already archived fields are not recounted, so a duplicate ID counts once.
            if (field.IsArchived || field.IsCandidate) continue;
            if (liveFieldIds.Contains(field.Id)) continue; // safety: still in use, ignore
            field.IsArchived = true;
            archived++;
        }

        // Runs even when nothing changed, in which case 0 is returned.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return archived;
    }
}
