/*
 * Tells apart the two job kinds, Analyze and Export; Analyze is the zero value.
 */
namespace MeldaRo.Domain.Enums;

public enum JobType
{
    Analyze,
    Export
}
