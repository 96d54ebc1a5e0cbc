using MediatR;
using MeldaRo.Application.DTOs.Templates;

namespace MeldaRo.Application.Features.Folders.Commands.RenameFolder;

/// <summary>
/// Renames an existing template folder. Both FolderId and UserId are
/// required so the handler can reject unauthorized access.
/// </summary>
public record RenameFolderCommand(Guid FolderId, Guid UserId, string Name) : IRequest<TemplateFolderDto>;
