/*
 * Query for a template package's files, carrying the package id and the requesting user's id, and
 * answered with file DTOs.
 */
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Domain.Interfaces;

namespace MeldaRo.Application.Features.Templates.Queries.GetTemplateFiles;

public record GetTemplateFilesQuery(
    Guid TemplatePackageId,
    Guid UserId) : IRequest<List<TemplateFileDto>>;
