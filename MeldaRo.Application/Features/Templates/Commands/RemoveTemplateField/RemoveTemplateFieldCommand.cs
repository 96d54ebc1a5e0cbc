using MediatR;

namespace MeldaRo.Application.Features.Templates.Commands.RemoveTemplateField;

/// <summary>
/// Deletes a single <see cref="Domain.Entities.TemplateField"/> and all of its
/// dependents (<see cref="Domain.Entities.TemplateFileField"/> rows referencing it,
/// <see cref="Domain.Entities.DocumentFieldValue"/> rows saved against it) inside
/// one save. Does NOT touch sibling fields.
///
/// <para>
/// Optional cleanup flags let a UI step "delete + remove markers" in a single
/// save gesture instead of bespoke per-entity DELETEs:
/// </para>
/// <list type="bullet">
///   <item><description><c>RemoveMarkers=true</c> — before the DB delete, every
///   <c>{FieldKey}</c> occurrence is stripped from the package's active template
///   files on disk via <c>IMarkerRewriter.RemoveMarker</c>, so the markers physically
///   disappear instead of lingering as paste points nobody consumes.</description></item>
///   <item><description><c>RemoveRepeaterTable=true</c> — passed on to
///   <c>IMarkerRewriter.RemoveMarker</c> so that, when removing a repeater, the
///   enclosing table is dropped as well.</description></item>
/// </list>
/// </summary>
public record RemoveTemplateFieldCommand(
    Guid TemplatePackageId,
    Guid FieldId,
    Guid UserId,
    bool RemoveMarkers = false,
    bool RemoveRepeaterTable = false) : IRequest;
