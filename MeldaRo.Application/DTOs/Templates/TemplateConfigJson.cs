/*
 * Positional record grouping a template's name, description, export time, fields and files.
 */
namespace MeldaRo.Application.DTOs.Templates;

public record TemplateConfigJson(
    string Version,
    string TemplateName,
    string? Description,
    DateTime ExportedAt,
    List<TemplateConfigFieldJson> Fields,
    List<TemplateConfigFileJson> Files);
