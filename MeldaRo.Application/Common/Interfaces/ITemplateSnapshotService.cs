using MeldaRo.Application.Common.Models;
using MeldaRo.Domain.Entities;

namespace MeldaRo.Application.Common.Interfaces;

/// <summary>
/// Captures and restores a template's active files, fields and file-field links.
/// </summary>
public interface ITemplateSnapshotService
{
    Task<TemplateSnapshot> CaptureAsync(TemplatePackage template, CancellationToken ct);

    Task RestoreAsync(TemplatePackage template, TemplateSnapshot snapshot, CancellationToken ct);
}
