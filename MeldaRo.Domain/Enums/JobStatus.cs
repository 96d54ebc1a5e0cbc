/*
 * Lists background job states; Pending comes first and is therefore the default value.
 */
namespace MeldaRo.Domain.Enums;

public enum JobStatus
{
    Pending,
    Processing,
    Completed,
    Failed
}
