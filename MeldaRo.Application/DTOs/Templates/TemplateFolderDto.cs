/*
 * Describes a template folder with sort order, template count, creation time and optional parent.
 */
using System;

namespace MeldaRo.Application.DTOs.Templates;

public record TemplateFolderDto(
    Guid Id,
    string Name,
    int SortOrder,
    int TemplateCount,
    DateTime CreatedAt,
    /// <summary>null = thư mục gốc</summary>
    Guid? ParentId = null);
