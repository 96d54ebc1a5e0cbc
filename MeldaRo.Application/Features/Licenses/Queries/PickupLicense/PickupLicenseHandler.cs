/*
 * Hands out a pending license by phone number. The number is normalized, and the oldest unclaimed,
 * unexpired pickup is stamped with the time and caller IP. That stamp is saved before the token,
 * package code and amount are returned.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Domain.Entities;

namespace MeldaRo.Application.Features.Licenses.Queries.PickupLicense;

public class PickupLicenseHandler : IRequestHandler<PickupLicenseQuery, PickupLicenseResult?>
{
    private readonly IPaymentDbContext _db;

    public PickupLicenseHandler(IPaymentDbContext db)
    {
        _db = db;
    }

    public async Task<PickupLicenseResult?> Handle(PickupLicenseQuery request, CancellationToken cancellationToken)
    {
        var phone = NormalizePhone(request.Phone);
        // Fewer than 9 digits after normalizing ends the lookup with null; this includes empty or
        // non-numeric input.
        if (phone.Length < 9) return null;

        var now = DateTime.UtcNow;
        // Lấy license pending cũ nhất chưa pickup, chưa hết hạn.
        var pickup = await _db.PendingLicensePickups
            .Where(p => p.Phone == phone
                     && p.PickedUpAt == null
                     && p.ExpiresAt > now)
            .OrderBy(p => p.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        if (pickup is null) return null;

        pickup.PickedUpAt = now;
        pickup.PickedUpFromIp = request.ClientIp;

        try
        {
            await _db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException)
        {
            // Any failed save returns null, as if nothing was found. This includes a concurrency
            // conflict, since DbUpdateConcurrencyException derives from DbUpdateException.
            return null;
        }

        return new PickupLicenseResult(pickup.Token, pickup.PackageCode, pickup.AmountVnd);
    }

    private static string NormalizePhone(string raw)
    {
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        // A leading country code becomes a zero: "+84 912 345 678" keeps the digits 84912345678
        // (11 digits), which become 0912345678.
        if (digits.StartsWith("84") && digits.Length >= 11) digits = "0" + digits[2..];
        return digits;
    }
}
