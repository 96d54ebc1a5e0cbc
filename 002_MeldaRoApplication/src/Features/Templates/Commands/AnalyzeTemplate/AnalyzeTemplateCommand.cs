using MediatR;
using MeldaRo.Application.DTOs.Jobs;

namespace MeldaRo.Application.Features.Templates.Commands.AnalyzeTemplate;

/// <summary>
/// Queues an analyze (marker-scan) job for a template and returns its Queued row, which the
/// frontend polls (<c>GET /api/jobs/{jobId}</c>) until Completed. The scan must run off the
/// request thread: a filtered Word↔LibreOffice round trip is commonly longer than the 30 s
/// gateway timeout, at which the request is cut and the script element it was computing is
/// lost. <see cref="Mode"/> selects the scan flavour: <c>Markers</c>
/// (<see cref="AnalyzeMode.Markers"/>) is the byte-capped marker scan; <c>Render</c>
/// (<see cref="AnalyzeMode.Render"/>) additionally projects each file to HTML and feeds the
/// auto-numbered <c>BodyDocumentModelDto</c> payload of
/// <c>GET /api/templates/{templateId}/analyze/stream</c> — see
/// <c>TemplateAnalysisRunner</c> for the single implementation both modes share.
/// </summary>
public record AnalyzeTemplateCommand(Guid TemplateId, Guid UserId, AnalyzeMode Mode = AnalyzeMode.Markers)
    : IRequest<JobDto>;
