/*
 * MediatR request naming the user whose profile GetCurrentUserHandler returns.
 */
using MediatR;
using MeldaRo.Application.DTOs.Users;

namespace MeldaRo.Application.Features.Users.Queries.GetCurrentUser {
    public record GetCurrentUserQuery(Guid UserId) : IRequest<UserDto>;
}
