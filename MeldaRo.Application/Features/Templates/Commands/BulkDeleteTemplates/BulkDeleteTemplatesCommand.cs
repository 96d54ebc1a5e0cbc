using MediatR;

namespace MeldaRo.Application.Features.Templates.Commands.BulkDeleteTemplates;

/// <summary>
/// Deletes the listed templates that UserId owns; others are skipped. Returns how many were deleted.
/// </summary>
public record BulkDeleteTemplatesCommand(List<Guid> Ids, Guid UserId) : IRequest<int>;
