/*
 * MediatR request listing a template's field IDs to archive, answered with an int count.
 */
using MediatR;

namespace MeldaRo.Application.Features.Templates.Commands.ArchiveOrphanFields;

public record ArchiveOrphanFieldsCommand(
    Guid TemplateId,
    Guid UserId,
    IReadOnlyList<Guid> FieldIds) : IRequest<int>;
