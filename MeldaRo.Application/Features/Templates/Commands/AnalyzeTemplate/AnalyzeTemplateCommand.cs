using MediatR;
using MeldaRo.Application.DTOs.Jobs;

namespace MeldaRo.Application.Features.Templates.Commands.AnalyzeTemplate;

/// <summary>
/// Runs an analyze scan of a template's files in the request and returns its Completed job row
/// (<c>GET /api/jobs/{jobId}</c> reads it back). <see cref="Mode"/> selects what is looked for;
/// the default extracts the fill-in candidates.
/// </summary>
public record AnalyzeTemplateCommand(Guid TemplateId, Guid UserId, AnalyzeMode Mode = AnalyzeMode.Candidate)
    : IRequest<JobDto>;
