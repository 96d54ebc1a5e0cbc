/*
 * Turns a signed licence token string into its payload. A refused token throws
 * InvalidLicenseTokenException, which ApiExceptionHandler answers with 422.
 */
namespace MeldaRo.Application.Common.Interfaces;

public interface ILicenseKeyVerifier
{
    /// <summary>Throws <see cref="InvalidLicenseTokenException"/> when the token is refused.</summary>
    LicenseTokenPayload Verify(string token);
}

/// <summary>
/// Credits, Days, Monthly and HwCode are nullable, so a payload may carry any of them or none.
/// </summary>
public sealed record LicenseTokenPayload(
    int V,
    string Phone,
    string Kind,
    string Code,
    int? Credits,
    int? Days,
    int? Monthly,
    long Iat,
    string Nonce,
    string? HwCode);

public class InvalidLicenseTokenException : Exception
{
    public InvalidLicenseTokenException(string message) : base(message)
    {
    }
}
