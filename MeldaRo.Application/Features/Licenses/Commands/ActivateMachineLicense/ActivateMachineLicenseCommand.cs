using MediatR;
using MeldaRo.Application.DTOs.Licenses;

namespace MeldaRo.Application.Features.Licenses.Commands.ActivateMachineLicense;

/// <summary>
/// Activates the perpetual plan for UserId with a machine key.
/// </summary>
public record ActivateMachineLicenseCommand(Guid UserId, string Key) : IRequest<ActivateMachineLicenseResult>;
