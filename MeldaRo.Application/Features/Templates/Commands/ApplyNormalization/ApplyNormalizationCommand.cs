/*
 * MediatR request that carries template, file and user IDs plus mapping items, answered with an
 * ApplyNormalizationResult.
 */
using MediatR;
using MeldaRo.Application.DTOs.Templates;

namespace MeldaRo.Application.Features.Templates.Commands.ApplyNormalization;

public record ApplyNormalizationCommand(
    Guid TemplateId,
    Guid FileId,
    Guid UserId,
    List<NormalizeMappingItem> Mappings) : IRequest<ApplyNormalizationResult>;
