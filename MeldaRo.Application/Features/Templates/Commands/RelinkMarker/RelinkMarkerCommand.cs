using MediatR;

namespace MeldaRo.Application.Features.Templates.Commands.RelinkMarker;

/// <summary>
/// Result of relinking a marker to a new key. Includes flags for downstream effects.
/// </summary>
public record RelinkMarkerResult(bool OldFieldArchived, string? OldFieldKey);

/// <summary>
/// Answers with RelinkMarkerResult; FileId may be omitted and is then null.
/// </summary>
public record RelinkMarkerCommand(
    Guid TemplateId,
    Guid UserId,
    string OldKey,
    string NewKey,
    Guid? FileId = null) : IRequest<RelinkMarkerResult>;
