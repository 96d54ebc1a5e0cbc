/*
 * One template config file entry: relative path, original name and sort order.
 */
namespace MeldaRo.Application.DTOs.Templates;

public record TemplateConfigFileJson(
    string RelativePath,
    string OriginalName,
    int SortOrder);
