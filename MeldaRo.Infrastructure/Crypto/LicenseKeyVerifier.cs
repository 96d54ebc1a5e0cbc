/*
 * Verifies Ed25519-signed license tokens of the form "SFL-<base64url payload>.<base64url
 * signature>" and turns the signed JSON payload into a LicenseTokenPayload. The public key comes
 * from configuration or an environment variable at construction, or is fetched once from the hub
 * client on the first Verify, under a lock. Verify blocks on that key load, then uses either the
 * native verifier (when its library loads) or the managed BouncyCastle check. Both paths end in
 * the same ParsePayload, so their tokens yield identical payloads.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using MeldaRo.Application.Common.Interfaces;

namespace MeldaRo.Infrastructure.Crypto;

/// <summary>
/// License verifier with two paths:
/// HOT PATH: native Rust verifier via [LibraryImport] — no BouncyCastle.
/// COLD PATH (fallback): BouncyCastle managed Ed25519 — for dev environments
/// where the Rust DLL is not yet built.
/// </summary>
public sealed class LicenseKeyVerifier : ILicenseKeyVerifier
{
    private readonly IHubClient? _hubClient;
    private readonly ILogger<LicenseKeyVerifier> _logger;
    private readonly bool _useNative;

    // --- Managed fallback (cold path) ---
    private string? _publicKeyBase64;
    /// <summary>
    /// Parsed form of the same key as _publicKeyBase64; it is assigned whenever that string is, and
    /// only the managed path reads it.
    /// </summary>
    private Ed25519PublicKeyParameters? _managedFallbackKey;
    /// <summary>
    /// Allows one caller at a time into the hub fetch, so concurrent first calls do not each
    /// download and parse the key.
    /// </summary>
    private readonly SemaphoreSlim _keyLock = new(1, 1);

    public LicenseKeyVerifier(IConfiguration configuration, ILogger<LicenseKeyVerifier> logger,
        IHubClient? hubClient = null)
    {
        _logger = logger;
        _hubClient = hubClient;

        // Resolve key: explicit config > env var > lazy fetch from Hub at first Verify.
        var explicitKey = configuration["Licensing:PublicKeyBase64"]
            ?? Environment.GetEnvironmentVariable("MELDARO_LICENSING_PUBLICKEY");

        // A configured key is parsed eagerly, so a malformed key fails at startup rather than at
        // the first Verify.
        if (!string.IsNullOrWhiteSpace(explicitKey))
        {
            _publicKeyBase64 = explicitKey;
            _managedFallbackKey = Ed25519KeyHelper.ParsePublic(explicitKey);
        }
        else if (hubClient is null)
        {
            // With no key and no hub client there is no way to ever obtain a key, so construction
            // fails instead of every later Verify.
            throw new InvalidOperationException(
                "License verification requires either Licensing:PublicKeyBase64 (offline) " +
                "or GalvomexPayHub:BaseUrl configured (online — key fetched from Hub).");
        }

        // IsAvailable is probed once for the process, so this path choice is fixed for the
        // verifier's lifetime.
        _useNative = NativeLicenseInterop.IsAvailable;
        if (_useNative)
            logger.LogInformation("LicenseKeyVerifier initialized — using NATIVE Rust verifier.");
        else
            logger.LogWarning(
                "LicenseKeyVerifier: native library 'sf_license_verifier' NOT FOUND. " +
                "Falling back to managed BouncyCastle implementation. " +
                "Production builds must ship with the native DLL.");
    }

    public LicenseTokenPayload Verify(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidLicenseTokenException("Token is empty.");

        // Ensure public key is loaded (sync path — the key is cached after the first fetch).
        EnsurePublicKey().GetAwaiter().GetResult();

        if (!_useNative)
            return VerifyManaged(token);

        return VerifyNative(token);
    }

    // =========================================================================
    // Public key resolution
    // =========================================================================

    private async Task EnsurePublicKey()
    {
        // Fast path without the lock; once the key is set, every later call returns here.
        if (_publicKeyBase64 is not null)
            return;

        await _keyLock.WaitAsync();
        try
        {
            // A caller that waited on the lock while another fetched the key finds it set here and
            // skips a second fetch.
            if (_publicKeyBase64 is not null) return; // double-check
            if (_hubClient is null)
                throw new InvalidOperationException("No public key and no Hub client configured.");

            _logger.LogInformation("LicenseKeyVerifier: fetching public key from GalvomexPay Hub…");
            var pub = await _hubClient.GetPublicKeyAsync();
            if (string.IsNullOrWhiteSpace(pub))
                throw new InvalidOperationException("Hub returned an empty public key.");

            _managedFallbackKey = Ed25519KeyHelper.ParsePublic(pub);
            // Assigned after the parsed key because the unlocked check above treats this string as
            // the "loaded" flag. Set earlier, it could let another caller skip the lock before
            // _managedFallbackKey exists.
            _publicKeyBase64 = pub;
            _logger.LogInformation("LicenseKeyVerifier: public key loaded from Hub.");
        }
        finally
        {
            // Released in finally so a failed fetch or empty key does not leave the lock held; the
            // next Verify then retries the fetch.
            _keyLock.Release();
        }
    }

    // =========================================================================
    // Native path
    // =========================================================================

    private LicenseTokenPayload VerifyNative(string token)
    {
        byte[] payloadBytes;
        try
        {
            // The key string is non-null here because Verify awaited EnsurePublicKey, which either
            // sets it or throws.
            payloadBytes = NativeLicenseInterop.Verify(token, _publicKeyBase64!);
        }
        catch (NativeVerifyException ex)
        {
            // Translates the native return codes 1 to 7 into readable reasons; any other code
            // keeps its number in the message.
            var reason = ex.Code switch
            {
                1 => "Token format is invalid (missing SFL- prefix or signature separator).",
                2 => "Signature verification failed.",
                3 => "Token payload exceeds maximum size.",
                4 => "Configured public key is invalid.",
                5 => "Token base64url decoding failed.",
                6 => "Token payload JSON is malformed.",
                7 => "Bad input (null or invalid UTF-8).",
                _ => $"Native verifier returned error code {ex.Code}.",
            };
            throw new InvalidLicenseTokenException(reason);
        }

        // Deserialize the decoded payload JSON bytes the same way both paths do.
        return ParsePayload(payloadBytes);
    }

    // =========================================================================
    // Managed (BouncyCastle) fallback
    // =========================================================================

    private LicenseTokenPayload VerifyManaged(string token)
    {
        const string prefix = "SFL-";
        if (!token.StartsWith(prefix, StringComparison.Ordinal))
            throw new InvalidLicenseTokenException("Token must start with 'SFL-'.");

        var body = token[prefix.Length..];
        var sep = body.IndexOf('.');
        // Rejects a missing '.', an empty payload part or an empty signature part. For "SFL-abc."
        // the body is "abc.", sep is 3 and the length is 4, so 3 >= 3 fails.
        if (sep <= 0 || sep >= body.Length - 1)
            throw new InvalidLicenseTokenException("Token is malformed (missing signature separator).");

        byte[] payloadBytes, signature;
        try
        {
            payloadBytes = Base64Url.Decode(body[..sep]);
            signature = Base64Url.Decode(body[(sep + 1)..]);
        }
        catch (FormatException ex)
        {
            throw new InvalidLicenseTokenException($"Token base64url decode failed: {ex.Message}");
        }

        var verifier = new Ed25519Signer();
        // Init with false sets the signer to verification mode with the public key.
        verifier.Init(false, _managedFallbackKey!);
        verifier.BlockUpdate(payloadBytes, 0, payloadBytes.Length);
        // Signs over the decoded payload bytes, not the base64url text, so the JSON is only parsed
        // after the signature holds.
        if (!verifier.VerifySignature(signature))
            throw new InvalidLicenseTokenException("Signature verification failed.");

        return ParsePayload(payloadBytes);
    }

    // =========================================================================
    // Shared payload deserializer
    // =========================================================================

    private static LicenseTokenPayload ParsePayload(byte[] payloadBytes)
    {
        try
        {
            using var doc = JsonDocument.Parse(payloadBytes);
            var root = doc.RootElement;
            var v = root.GetProperty("v").GetInt32();
            // GetProperty throws KeyNotFoundException for a missing required field, which the
            // catch below maps. The ?? only covers a field present with a JSON null value.
            var phone = root.GetProperty("phone").GetString() ?? "";
            var kind = root.GetProperty("kind").GetString() ?? "";
            var code = root.GetProperty("code").GetString() ?? "";
            int? credits = TryGetInt(root, "credits");
            int? days = TryGetInt(root, "days");
            int? monthly = TryGetInt(root, "monthly");
            var iat = root.GetProperty("iat").GetInt64();
            var nonce = root.GetProperty("nonce").GetString() ?? "";
            var hwCode = TryGetString(root, "hwCode");

            return new LicenseTokenPayload(v, phone, kind, code, credits, days, monthly, iat, nonce, hwCode);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // Wraps JSON, missing-field and wrong-type errors so callers see one exception type
            // for a malformed payload.
            throw new InvalidLicenseTokenException($"Token payload is malformed: {ex.Message}");
        }
    }

    /// <summary>
    /// A missing field or a JSON null gives null. A present non-number makes GetInt32 throw
    /// InvalidOperationException, which ParsePayload catches.
    /// </summary>
    private static int? TryGetInt(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v.GetInt32() : null;

    private static string? TryGetString(JsonElement el, string name) =>
        el.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v.GetString() : null;
}
