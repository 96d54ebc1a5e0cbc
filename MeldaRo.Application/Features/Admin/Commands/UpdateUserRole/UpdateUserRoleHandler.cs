/*
 * Sets a single user's role. It loads the user by id through the unit of work and throws
 * NotFoundException if none exists. Otherwise it assigns the role, saves, and returns the entity
 * mapped to UserDto. Unlike the full update, it always writes the role and changes no other field.
 */
using AutoMapper;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Users;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Admin.Commands.UpdateUserRole;

public class UpdateUserRoleHandler : IRequestHandler<UpdateUserRoleCommand, UserDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IMapper _mapper;

    public UpdateUserRoleHandler(IUnitOfWork unitOfWork, IMapper mapper)
    {
        _unitOfWork = unitOfWork;
        _mapper = mapper;
    }

    public async Task<UserDto> Handle(UpdateUserRoleCommand request, CancellationToken cancellationToken)
    {
        var user = await _unitOfWork.Users.GetByIdAsync(request.UserId, cancellationToken)
                   ?? throw new NotFoundException(nameof(Domain.Entities.User), request.UserId);

        user.Role = request.Role;
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return _mapper.Map<UserDto>(user);
    }
}
