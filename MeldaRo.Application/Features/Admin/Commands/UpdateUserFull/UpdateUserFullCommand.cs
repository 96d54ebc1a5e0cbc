/*
 * MediatR request to change a user's plan, quotas and role; a null field leaves that value
 * unchanged.
 */
using MediatR;
using MeldaRo.Application.DTOs.Users;
using MeldaRo.Domain.Enums;

namespace MeldaRo.Application.Features.Admin.Commands.UpdateUserFull;

public record UpdateUserFullCommand(
    Guid TargetUserId,
    string? Plan,
    int? QuotaTemplatesMax,
    int? QuotaDocumentsMax,
    UserRole? Role) : IRequest<UserDto>;
