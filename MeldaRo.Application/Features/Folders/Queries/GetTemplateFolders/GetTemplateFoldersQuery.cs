using MediatR;
using MeldaRo.Application.DTOs.Templates;

namespace MeldaRo.Application.Features.Folders.Queries.GetTemplateFolders;

/// <summary>
/// Retrieves all template folders belonging to the specified user.
/// </summary>
public record GetTemplateFoldersQuery(Guid UserId) : IRequest<List<TemplateFolderDto>>;
