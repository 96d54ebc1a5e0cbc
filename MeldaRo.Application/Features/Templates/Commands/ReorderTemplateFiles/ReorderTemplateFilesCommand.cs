/*
 * Carries a template id, the requesting user and the wanted file order.
 */
using MediatR;

namespace MeldaRo.Application.Features.Templates.Commands.ReorderTemplateFiles;

public record ReorderTemplateFilesCommand(
    Guid TemplateId,
    Guid UserId,
    IReadOnlyList<Guid> FileIds
) : IRequest;
