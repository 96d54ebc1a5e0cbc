using MediatR;

namespace MeldaRo.Application.Features.Folders.Commands.DeleteFolder;

/// <summary>
/// Deletes a folder and all its subfolders (recursively).
/// By default, templates within the folders are moved to root (FolderId = null).
/// Set <see cref="DeleteTemplates"/> to true to also delete the templates.
/// </summary>
public record DeleteFolderCommand(
    Guid FolderId,
    Guid UserId,
    bool DeleteTemplates = false) : IRequest;
