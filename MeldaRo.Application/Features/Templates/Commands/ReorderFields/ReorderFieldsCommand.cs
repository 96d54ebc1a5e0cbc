using MediatR;

namespace MeldaRo.Application.Features.Templates.Commands.ReorderFields;

/// <summary>
/// Updates <see cref="Domain.Entities.TemplateField.SortOrder"/> for all fields of a
/// template package in one save. FieldIds must be the complete set of the package's
/// fields, in the desired order — any field omitted keeps its current SortOrder.
/// </summary>
public record ReorderFieldsCommand(
    Guid TemplateId,
    Guid UserId,
    IReadOnlyList<Guid> FieldIds) : IRequest;
