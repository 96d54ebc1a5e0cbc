/*
 * Holds a machine code together with a check string and a display form.
 */
namespace MeldaRo.Application.DTOs.Licenses;

public class MachineCodeDto
{
    public string MachineCode { get; set; } = string.Empty;
    public string Check { get; set; } = string.Empty;
    public string Display { get; set; } = string.Empty;
}
