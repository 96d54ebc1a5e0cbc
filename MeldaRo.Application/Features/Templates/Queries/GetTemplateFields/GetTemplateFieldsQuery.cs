/*
 * Query for the non-archived fields of one template package, identified by the package id and the
 * requesting user's id.
 */
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Templates.Queries.GetTemplateFields;

public record GetTemplateFieldsQuery(
    Guid TemplatePackageId,
    Guid UserId) : IRequest<List<TemplateFieldDto>>;
