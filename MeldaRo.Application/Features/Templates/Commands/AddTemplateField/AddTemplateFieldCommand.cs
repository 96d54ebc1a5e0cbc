/*
 * Request to add one field, with its key, label, type, flags, sort order and optional group, to a
 * user's template package; handling it yields a TemplateFieldDto.
 */
using System;
using MediatR;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Domain.Enums;

namespace MeldaRo.Application.Features.Templates.Commands.AddTemplateField;

public record AddTemplateFieldCommand(
    Guid TemplatePackageId,
    Guid UserId,
    string FieldKey,
    string DefaultLabel,
    FieldType FieldType,
    bool IsRequired,
    bool IsRepeatable,
    int SortOrder,
    string? GroupName = null
) : IRequest<TemplateFieldDto>;
