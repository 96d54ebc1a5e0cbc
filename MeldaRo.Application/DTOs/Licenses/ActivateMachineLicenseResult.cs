/*
 * Activation outcome: newly activated or already active, plus the plan name.
 */
namespace MeldaRo.Application.DTOs.Licenses;

public class ActivateMachineLicenseResult
{
    public bool Activated { get; set; }
    public bool AlreadyActive { get; set; }
    public string Plan { get; set; } = string.Empty;
}
