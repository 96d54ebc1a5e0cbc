/*
 * Loads a user by id, maps it to a UserDto, and then fills in the three values the mapping does
 * not set: the monthly export quota, the unlimited flag and the perpetual-license flag. The quota
 * comes from the user's package only while that package is active. Otherwise, or when the package
 * code matches no row, the free-tier quota applies.
 */
using AutoMapper;
using MediatR;
using Microsoft.EntityFrameworkCore;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.DTOs.Users;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Users.Queries.GetCurrentUser;

public class GetCurrentUserHandler : IRequestHandler<GetCurrentUserQuery, UserDto>
{
    /// <summary>
    /// Quota used when the user has no active package, or when the package code is not found in the
    /// Packages table.
    /// </summary>
    private const int FreeTierMonthlyQuota = 5;

    private readonly IUnitOfWork _unitOfWork;
    private readonly IPaymentDbContext _db;
    private readonly IMapper _mapper;
    private readonly IPerpetualLicenseService _perpetualLicense;

    public GetCurrentUserHandler(
        IUnitOfWork unitOfWork,
        IPaymentDbContext db,
        IMapper mapper,
        IPerpetualLicenseService perpetualLicense)
    {
        _unitOfWork = unitOfWork;
        _db = db;
        _mapper = mapper;
        _perpetualLicense = perpetualLicense;
    }

    public async Task<UserDto> Handle(GetCurrentUserQuery request, CancellationToken cancellationToken)
    {
        // A missing user is reported by throwing NotFoundException, never by returning null.
        var user = await _unitOfWork.Users.GetByIdAsync(request.UserId, cancellationToken)
            ?? throw new NotFoundException("User", request.UserId);

        var dto = _mapper.Map<UserDto>(user);

        var (quota, isUnlimited) = await ResolveMonthlyQuotaAsync(user, cancellationToken);
        // Unlimited plans report MonthlyQuota 0 with IsUnlimitedSubscription true, so a 0 quota
        // must be read together with the flag.
        dto.MonthlyQuota = isUnlimited ? 0 : quota;
        dto.IsUnlimitedSubscription = isUnlimited;
        dto.IsPerpetual = await _perpetualLicense.IsPerpetualActiveAsync(user, cancellationToken);

        return dto;
    }

    private async Task<(int Quota, bool IsUnlimited)> ResolveMonthlyQuotaAsync(
        Domain.Entities.User user, CancellationToken cancellationToken)
    {
        // Active means a code is set and an expiry exists that is strictly later than the current
        // UTC time; an expiry equal to now counts as expired.
        var hasActivePackage = !string.IsNullOrEmpty(user.PackageCode)
            && user.PackageExpiresAt.HasValue
            && user.PackageExpiresAt.Value > DateTime.UtcNow;

        if (!hasActivePackage)
            return (FreeTierMonthlyQuota, false);

        var package = await _db.Packages
            .FirstOrDefaultAsync(p => p.Code == user.PackageCode, cancellationToken);

        // An unknown code yields (5, false), the same as having no package at all.
        return (package?.MonthlyExportQuota ?? FreeTierMonthlyQuota,
                package?.IsMonthlyUnlimited ?? false);
    }
}
