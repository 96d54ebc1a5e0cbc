/*
 * Carries the key string submitted to activate a machine license.
 */
namespace MeldaRo.Application.DTOs.Licenses;

public class ActivateMachineLicenseRequest
{
    public string Key { get; set; } = string.Empty;
}
