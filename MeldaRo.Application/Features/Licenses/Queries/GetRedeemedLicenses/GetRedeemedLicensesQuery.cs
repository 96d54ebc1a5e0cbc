/*
 * Carries the user id for the redeemed-license lookup and the row shape it returns, with nullable
 * granted amounts.
 */
using MediatR;

namespace MeldaRo.Application.Features.Licenses.Queries.GetRedeemedLicenses;

public record GetRedeemedLicensesQuery(Guid UserId) : IRequest<IReadOnlyList<RedeemedLicenseDto>>;

public record RedeemedLicenseDto(
    Guid Id,
    string PackageCode,
    string Kind,
    int? CreditsGranted,
    int? DaysGranted,
    int? MonthlyGranted,
    DateTime RedeemedAt);
