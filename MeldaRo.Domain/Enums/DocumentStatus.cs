/*
 * Lists document lifecycle states; Draft comes first and is the default zero value.
 */
namespace MeldaRo.Domain.Enums;

public enum DocumentStatus
{
    Draft,
    Exporting,
    Exported,
    Revised
}
