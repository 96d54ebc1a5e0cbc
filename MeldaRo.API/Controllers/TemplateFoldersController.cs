/*
 * Routes template-folder requests to Mediator. The requests cover listing, creating, renaming,
 * exporting and deleting folders. Each action bundles the route, query or body values with
 * CurrentUserId into a command or query. It sends that with the request's cancellation token and
 * maps the result to a status code or a file download.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Application.Features.Folders.Commands.CreateFolder;
using MeldaRo.Application.Features.Folders.Commands.DeleteFolder;
using MeldaRo.Application.Features.Folders.Commands.RenameFolder;
using MeldaRo.Application.Features.Folders.Queries.ExportFolderPackage;
using MeldaRo.Application.Features.Folders.Queries.GetTemplateFolders;
using MeldaRo.Application.Templates;

namespace MeldaRo.API.Controllers;

[Route("api/template-folders")]
public class TemplateFoldersController : BaseApiController
{
    [HttpGet]
    [ProducesResponseType(typeof(List<TemplateFolderDto>), 200)]
    [ProducesResponseType(401)]
    public async Task<IActionResult> GetFolders(CancellationToken cancellationToken = default)
    {
        var result = await Mediator.Send(new GetTemplateFoldersQuery(CurrentUserId), cancellationToken);
        return Ok(result);
    }

    [HttpPost]
    [ProducesResponseType(typeof(TemplateFolderDto), 201)]
    [ProducesResponseType(401)]
    [ProducesResponseType(422)]
    public async Task<IActionResult> Create(
        [FromBody] CreateFolderRequest request,
        CancellationToken cancellationToken = default)
    {
        var result = await Mediator.Send(
            new CreateFolderCommand(CurrentUserId, request.Name, request.ParentId),
            cancellationToken);
        // The Location header points at the folder list, since GetFolders takes no ID and no route
        // values are supplied.
        return CreatedAtAction(nameof(GetFolders), result);
    }

    /// <summary>
    /// The {id:guid} constraint means a non-GUID segment never matches this route, so the action is
    /// not invoked.
    /// </summary>
    [HttpPut("{id:guid}")]
    [ProducesResponseType(typeof(TemplateFolderDto), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    [ProducesResponseType(422)]
    public async Task<IActionResult> Rename(
        Guid id,
        [FromBody] RenameFolderRequest request,
        CancellationToken cancellationToken = default)
    {
        var result = await Mediator.Send(
            new RenameFolderCommand(id, CurrentUserId, request.Name),
            cancellationToken);
        return Ok(result);
    }

    [HttpGet("{id:guid}/export")]
    [ProducesResponseType(typeof(FileStreamResult), 200)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> ExportFolder(Guid id, CancellationToken cancellationToken = default)
    {
        var packaged = await Mediator.Send(
            new ExportFolderPackageQuery(id, CurrentUserId),
            cancellationToken);

        // Passing a file name makes the response an attachment download with the handler's
        // suggested name and this package MIME type.
        return File(packaged.Content, "application/x-meldaro-package", packaged.SuggestedFileName);
    }

    [HttpDelete("{id:guid}")]
    [ProducesResponseType(204)]
    [ProducesResponseType(401)]
    [ProducesResponseType(404)]
    public async Task<IActionResult> Delete(
        Guid id,
        [FromQuery] bool deleteTemplates = false,
        CancellationToken cancellationToken = default)
    {
        await Mediator.Send(new DeleteFolderCommand(id, CurrentUserId, deleteTemplates), cancellationToken);
        return NoContent();
    }
}

/// <summary>
/// Request body for creating a folder; the nullable ParentId is passed to the command unchanged.
/// </summary>
public class CreateFolderRequest
{
    /// <summary>
    /// Defaults to an empty string, not null, when the JSON omits "name".
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public Guid? ParentId { get; set; }
}

public class RenameFolderRequest
{
    public string Name { get; set; } = string.Empty;
}
