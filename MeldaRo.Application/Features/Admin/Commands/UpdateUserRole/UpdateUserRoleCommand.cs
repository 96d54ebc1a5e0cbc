/*
 * MediatR request to set one user's role, answered with the updated UserDto.
 */
using MediatR;
using MeldaRo.Application.DTOs.Users;
using MeldaRo.Domain.Enums;

namespace MeldaRo.Application.Features.Admin.Commands.UpdateUserRole;

public record UpdateUserRoleCommand(Guid UserId, UserRole Role) : IRequest<UserDto>;
