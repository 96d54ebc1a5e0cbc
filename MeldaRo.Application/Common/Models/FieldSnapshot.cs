/*
 * Declares two immutable positional records: one holds a template field's settings as plain
 * values, and one links a template file id to a template field id.
 */
using MeldaRo.Domain.Enums;

namespace MeldaRo.Application.Common.Models;

/// <summary>
/// Record equality compares every member, so two snapshots match only if all eighteen values do.
/// </summary>
public sealed record FieldSnapshot(
    Guid Id,
    Guid TemplatePackageId,
    string FieldKey,
    string DefaultLabel,
    FieldType FieldType,
    bool IsRequired,
    bool IsRepeatable,
    int SortOrder,
    string GroupName,
    bool IsCandidate,
    MarkerKind MarkerKind,
    string CandidateRawText,
    string SelectOptions,
    string DefaultValueJson,
    string ValidationRulesJson,
    string RepeaterColumnsJson,
    bool RepeaterValuesPerLine,
    bool IsArchived);

/// <summary>
/// Id takes part in equality, so two links with the same file and field but different Ids are
/// unequal.
/// </summary>
public sealed record FileFieldSnapshot(
    Guid Id,
    Guid TemplateFileId,
    Guid TemplateFieldId);
