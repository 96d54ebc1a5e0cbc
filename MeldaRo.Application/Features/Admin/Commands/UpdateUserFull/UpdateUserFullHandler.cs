/*
 * Applies a partial admin update to one user. It loads the user through the unit of work,
 * overwrites only the fields the command supplies, saves once and returns the entity mapped to
 * UserDto. A missing user throws NotFoundException before any change is made. An invalid plan
 * throws ValidationException before the save runs, so this handler persists none of the request in
 * that case.
 */
using System.Text.RegularExpressions;
using AutoMapper;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Users;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Admin.Commands.UpdateUserFull;

public class UpdateUserFullHandler : IRequestHandler<UpdateUserFullCommand, UserDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;

    public UpdateUserFullHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<UserDto> Handle(UpdateUserFullCommand request, CancellationToken cancellationToken)
    {
        var user = await _unitOfWork.Users.GetByIdAsync(request.TargetUserId, cancellationToken)
                   ?? throw new NotFoundException(nameof(Domain.Entities.User), request.TargetUserId);

        if (request.Plan is not null)
        {
            // Needs 1 to 50 letters, digits, underscores or hyphens; the + rejects an empty
            // string. For example, "pro-2" passes, while "pro plan" fails on the space.
            if (request.Plan.Length > 50 || !Regex.IsMatch(request.Plan, @"^[A-Za-z0-9_\-]+$"))
                throw new ValidationException("Plan must be 50 characters or fewer and contain only letters, digits, underscores, or hyphens.");
            user.Plan = request.Plan;
        }

        if (request.QuotaTemplatesMax.HasValue)
            user.QuotaTemplatesMax = request.QuotaTemplatesMax.Value;

        if (request.QuotaDocumentsMax.HasValue)
            user.QuotaDocumentsMax = request.QuotaDocumentsMax.Value;

        if (request.Role.HasValue)
            user.Role = request.Role.Value;

        // One save commits every field assigned above together.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return _mapper.Map<UserDto>(user);
    }
}
