using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MeldaRo.Application.Common.Interfaces;

namespace MeldaRo.Infrastructure.Crypto;

/// <summary>
/// Implements the client-offline machine-key protocol: fetch the canonical fingerprint provider
/// → call the native "sf_verify_machine_key" entry via P/Invoke → return true/false.
///
/// **CRITICAL:** the <see cref="ICongAnFingerprintProvider"/> THROWS on a short/suspect sub-ID.
/// That throw MUST propagate — it MUST NEVER be swallowed into a false result, because a shared
/// fallback ID could otherwise reproduce ANOTHER machine's key. Only the native call's
/// <c>DllNotFoundException</c> / <c>EntryPointNotFoundException</c> (module or export missing —
/// expected on a retail build) is converted to <see cref="MachineKeyUnavailableException"/>.
///
/// Reads <c>PerpetualEditionEnabled</c> at construction; when false, verification throws
/// <see cref="MachineKeyUnavailableException"/>.
/// </summary>
public sealed class MachineKeyService : IMachineKeyService
{
    private readonly ICongAnFingerprintProvider _fingerprintProvider;
    private readonly ILogger<MachineKeyService> _logger;
    private readonly bool _editionEnabled;

    public MachineKeyService(
        ICongAnFingerprintProvider fingerprintProvider,
        IConfiguration configuration,
        ILogger<MachineKeyService> logger)
    {
        _fingerprintProvider = fingerprintProvider;
        _logger = logger;
        // Only the exact text "true", case-insensitive, enables the edition; missing or any other
        // value disables it.
        _editionEnabled = string.Equals(
            configuration["PerpetualEditionEnabled"],
            "true",
            StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public bool IsEditionEnabled => _editionEnabled;

    /// <inheritdoc />
    public bool VerifyMachineKey(string canonicalKey)
    {
        // Checked before fingerprinting so a disabled build never touches the hardware provider.
        if (!_editionEnabled)
            throw new MachineKeyUnavailableException("Phiên bản đặc biệt chưa được bật trên bản dựng này.");

        // A short/suspect sub-ID THROWS here — propagate, never return false.
        var fpHex = _fingerprintProvider.GetFingerprint();

        try
        {
            // Any non-zero native code returns false; only a missing library or export becomes an
            // exception.
            return NativeLicenseInterop.VerifyMachineKey(fpHex, canonicalKey);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // The log text assumes the export is missing, but a missing library also lands here.
            _logger.LogWarning(ex, "Native machine-key verifier unavailable — DLL is missing the sf_verify_machine_key export (expected on a retail build).");
            throw new MachineKeyUnavailableException("Chức năng kích hoạt bản quyền không khả dụng trên bản dựng này.");
        }
    }
}
