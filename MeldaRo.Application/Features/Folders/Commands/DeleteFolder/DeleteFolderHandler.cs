/*
 * Deletes a folder and all of its descendants for its owner, either clearing the folder link on
 * the templates they hold or deleting those templates. After the ownership check, all of the
 * user's folders are loaded and a breadth-first walk from the target collects the subtree in
 * memory. Templates are then handled folder by folder, every folder in the subtree is deleted, and
 * one SaveChangesAsync at the end commits the changes.
 */
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Features.Templates.Commands.DeleteTemplate;
using MeldaRo.Domain.Entities;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Folders.Commands.DeleteFolder;

public class DeleteFolderHandler : IRequestHandler<DeleteFolderCommand>
{
    private readonly IUnitOfWork _unitOfWork;

    public DeleteFolderHandler(IUnitOfWork unitOfWork)
    {
        _unitOfWork = unitOfWork;
    }

    public async Task Handle(DeleteFolderCommand request, CancellationToken cancellationToken)
    {
        var folder = await _unitOfWork.Folders.GetByIdAsync(request.FolderId, cancellationToken);
        if (folder is null || folder.UserId != request.UserId)
            throw new NotFoundException(nameof(TemplateFolder), request.FolderId);

        // Pull every folder owned by this user once, then BFS the subtree in memory.
        // Bounds N+1 query risk for users with deep hierarchies.
        var allFolders = await _unitOfWork.Folders.GetByUserIdAsync(request.UserId, cancellationToken);
        var folderById = allFolders.ToDictionary(f => f.Id);
        // Puts the separately loaded root instance into the map, replacing any entry with the same
        // id, so its own Templates collection is the one processed.
        folderById[folder.Id] = folder;

        // Maps each parent id to its direct children; root-level folders have no ParentId and are
        // therefore never listed as anyone's child.
        var childrenByParent = allFolders
            .Where(f => f.ParentId.HasValue)
            .GroupBy(f => f.ParentId!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());

        var subtree = new List<TemplateFolder>();
        var visited = new HashSet<Guid>();
        var queue = new Queue<Guid>();
        queue.Enqueue(folder.Id);

        while (queue.Count > 0)
        {
            var currentId = queue.Dequeue();
            // The visited set skips ids already seen, so a cycle in ParentId links, such as A
            // under B and B under A, cannot loop forever.
            if (!visited.Add(currentId)) continue;

            if (folderById.TryGetValue(currentId, out var current))
                subtree.Add(current);

            if (childrenByParent.TryGetValue(currentId, out var children))
            {
                foreach (var child in children)
                    queue.Enqueue(child.Id);
            }
        }

        if (request.DeleteTemplates)
        {
            // Bulk-load all documents once and share them across every template deletion.
            var allDocuments = await _unitOfWork.Documents.GetAllAsync(cancellationToken);

            foreach (var sub in subtree)
            {
                // The loop runs over a copy, so changes that the deletion helper makes to
                // sub.Templates do not disturb the enumeration.
                var subTemplates = sub.Templates.ToList();
                foreach (var template in subTemplates)
                {
                    // The same preloaded allDocuments list is passed to every call instead of
                    // being reloaded for each template.
                    await TemplateDeletionHelper.QueueDeleteAsync(_unitOfWork, template, allDocuments, cancellationToken);
                }
            }
        }
        else
        {
            // Unfile templates in every affected folder before deleting them
            foreach (var sub in subtree)
            {
                foreach (var template in sub.Templates)
                {
                    // Clearing FolderId before the folder deletions below puts these templates at
                    // the root when the final save runs.
                    template.FolderId = null;
                }
            }
        }

        // Delete every folder in the subtree
        foreach (var sub in subtree)
        {
            // Folders are deleted in breadth-first order, with each parent before its children.
            await _unitOfWork.Folders.DeleteAsync(sub, cancellationToken);
        }

        // A single save commits the template changes and all the folder deletions together.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
    }
}
