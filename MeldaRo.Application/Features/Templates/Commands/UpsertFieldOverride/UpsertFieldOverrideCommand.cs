/*
 * Carries one edit to a template field, sent through MediatR and answered with the updated field.
 * The members that default to null are read by the handler as "no change".
 */
using MediatR;
using MeldaRo.Application.DTOs.Templates;
using MeldaRo.Domain.Enums;

namespace MeldaRo.Application.Features.Templates.Commands.UpsertFieldOverride;

/// <summary>
/// CustomLabel through SortOrder are copied as given into a new override object, nulls included,
/// rather than being skipped when null.
/// </summary>
public record UpsertFieldOverrideCommand(
    Guid TemplateId,
    Guid FieldId,
    Guid UserId,
    string? CustomLabel,
    FieldType? CustomType,
    bool? IsRequired,
    string? HelpText,
    int? SortOrder,
    bool? IsRepeatable = null,
    string? NewFieldKey = null,
    // Override fields for admin enrichment
    string? GroupName = null,
    string? SelectOptions = null,
    string? DefaultValueJson = null,
    string? ValidationRulesJson = null,
    string? RepeaterColumnsJson = null,
    bool? RepeaterValuesPerLine = null) : IRequest<TemplateFieldDto>;
