/*
 * Returns this server's machine code, a short check value and a grouped form for display, but only
 * when the machine-key edition is enabled.
 */
using System.Security.Cryptography;
using System.Text;
using MediatR;
using MeldaRo.Application.Common.Exceptions;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.DTOs.Licenses;

namespace MeldaRo.Application.Features.Licenses.Queries.GetMachineCode;

public class GetMachineCodeHandler : IRequestHandler<GetMachineCodeQuery, MachineCodeDto>
{
    private readonly IMachineKeyService _machineKeyService;
    private readonly ICongAnFingerprintProvider _fingerprintProvider;

    public GetMachineCodeHandler(IMachineKeyService machineKeyService, ICongAnFingerprintProvider fingerprintProvider)
    {
        _machineKeyService = machineKeyService;
        _fingerprintProvider = fingerprintProvider;
    }

    public Task<MachineCodeDto> Handle(GetMachineCodeQuery request, CancellationToken cancellationToken)
    {
        if (!_machineKeyService.IsEditionEnabled)
            throw new NotFoundException("MachineCode", "PerpetualEditionEnabled");

        // The fingerprint that machine keys are verified against; a machine without one throws
        // CongAnFingerprintUnavailableException (409).
        var fingerprint = _fingerprintProvider.GetFingerprint();
        return Task.FromResult(new MachineCodeDto
        {
            MachineCode = fingerprint,
            Check = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint)))[..4],
            Display = string.Join('-', fingerprint.Chunk(4).Select(group => new string(group))),
        });
    }
}
