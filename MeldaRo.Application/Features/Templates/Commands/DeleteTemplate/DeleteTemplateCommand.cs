/*
 * Request to delete a user's template package by its id.
 */
using MediatR;

namespace MeldaRo.Application.Features.Templates.Commands.DeleteTemplate;

public record DeleteTemplateCommand(Guid Id, Guid UserId) : IRequest;
