namespace MeldaRo.Domain.Enums;

/// <summary>
/// Lists template lifecycle states; a new TemplatePackage starts at Draft, the zero value.
/// </summary>
public enum TemplateStatus
{
    Draft,
    Review,
    Active,
    Archived
}
