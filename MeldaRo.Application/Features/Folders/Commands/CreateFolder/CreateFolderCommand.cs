/*
 * Asks to create a named folder for a user, at the root when ParentId is null.
 */
using MediatR;
using MeldaRo.Application.DTOs.Templates;

namespace MeldaRo.Application.Features.Folders.Commands.CreateFolder;

public record CreateFolderCommand(
    Guid UserId,
    string Name,
    Guid? ParentId = null) : IRequest<TemplateFolderDto>;
