using MediatR;
using MeldaRo.Application.DTOs.Licenses;

namespace MeldaRo.Application.Features.Licenses.Queries.GetMachineCode;

/// <summary>
/// This machine's code for the machine-key edition.
/// </summary>
public record GetMachineCodeQuery() : IRequest<MachineCodeDto>;
