namespace MeldaRo.Application.Common.Interfaces;

/// <summary>
/// The machine's hardware fingerprint (64 lower-case hex digits).
/// </summary>
public interface ICongAnFingerprintProvider
{
    /// <summary>Throws <see cref="CongAnFingerprintUnavailableException"/> when there is none.</summary>
    string GetFingerprint();

    bool TryGetFingerprint(out string fingerprint);
}

public class CongAnFingerprintUnavailableException : Exception
{
    public CongAnFingerprintUnavailableException(string message) : base(message)
    {
    }
}
