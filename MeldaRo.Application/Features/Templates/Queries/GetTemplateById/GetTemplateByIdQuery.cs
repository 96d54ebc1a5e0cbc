/*
 * Query for a single template package by id, scoped to the requesting user.
 */
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.DTOs.Templates;

namespace MeldaRo.Application.Features.Templates.Queries.GetTemplateById;

public record GetTemplateByIdQuery(Guid Id, Guid UserId) : IRequest<TemplateDto>;
