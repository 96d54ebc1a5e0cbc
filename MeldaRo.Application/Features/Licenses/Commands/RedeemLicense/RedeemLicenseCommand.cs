using MediatR;
using MeldaRo.Application.DTOs.Licenses;

namespace MeldaRo.Application.Features.Licenses.Commands.RedeemLicense;

/// <summary>
/// Redeems a signed licence token for UserId.
/// </summary>
public record RedeemLicenseCommand(Guid UserId, string Token, string? HwFingerprint) : IRequest<RedeemLicenseResult>;
