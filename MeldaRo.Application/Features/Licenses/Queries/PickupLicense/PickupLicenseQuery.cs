/*
 * Takes a phone and an optional caller IP, and returns a token, package code and VND amount.
 */
using MediatR;

namespace MeldaRo.Application.Features.Licenses.Queries.PickupLicense;

public record PickupLicenseQuery(string Phone, string? ClientIp) : IRequest<PickupLicenseResult?>;

public record PickupLicenseResult(string Token, string PackageCode, long AmountVnd);
