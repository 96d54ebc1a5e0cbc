/*
 * Returns one user's redeemed licenses, newest first. It filters the payment store's redeemed
 * licenses on the user id and projects each row into a RedeemedLicenseDto.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using MeldaRo.Application.Common.Interfaces;

namespace MeldaRo.Application.Features.Licenses.Queries.GetRedeemedLicenses;

public class GetRedeemedLicensesHandler : IRequestHandler<GetRedeemedLicensesQuery, IReadOnlyList<RedeemedLicenseDto>>
{
    private readonly IPaymentDbContext _db;

    public GetRedeemedLicensesHandler(IPaymentDbContext db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<RedeemedLicenseDto>> Handle(GetRedeemedLicensesQuery request, CancellationToken cancellationToken)
    {
        // The Select runs inside the EF Core query, so only the listed columns are read. A user
        // with no redemptions gets an empty list, not null.
        return await _db.RedeemedLicenses
            .Where(r => r.UserId == request.UserId)
            .OrderByDescending(r => r.RedeemedAt)
            .Select(r => new RedeemedLicenseDto(
                r.Id,
                r.PackageCode,
                r.Kind,
                r.CreditsGranted,
                r.DaysGranted,
                r.MonthlyGranted,
                r.RedeemedAt))
            .ToListAsync(cancellationToken);
    }
}
