namespace MeldaRo.Application.Common.Interfaces;

/// <summary>
/// Perpetual machine-key edition: whether it is on, and whether a key fits this machine.
/// </summary>
public interface IMachineKeyService
{
    bool IsEditionEnabled { get; }

    /// <summary>
    /// Throws <see cref="MachineKeyUnavailableException"/> when the edition or its verifier is not
    /// available, and <see cref="CongAnFingerprintUnavailableException"/> when the machine has no
    /// fingerprint.
    /// </summary>
    bool VerifyMachineKey(string canonicalKey);
}

public class MachineKeyUnavailableException : Exception
{
    public MachineKeyUnavailableException(string message) : base(message)
    {
    }
}
