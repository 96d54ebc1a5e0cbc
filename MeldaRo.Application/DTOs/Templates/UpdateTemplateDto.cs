/*
 * Carries an optional new name and description for a template.
 */
namespace MeldaRo.Application.DTOs.Templates;

public class UpdateTemplateDto
{
    public string? Name { get; set; }
    public string? Description { get; set; }
}
