using System.Runtime.InteropServices;
using System.Text;

namespace MeldaRo.Infrastructure.Crypto;

/// <summary>
/// P/Invoke declarations for the Rust license verifier + key-derivation native library.
/// Shared across the public (Ed25519 verify) and machine-key (derivation +
/// verification) layers.
///
/// <para>Native DLL name: <c>sf_license_verifier</c> (linux .so /
/// macOS .dylib / Windows .dll).</para>
///
/// <para>ABI contract, all entries sharing this ownership model:</para>
/// <list type="bullet">
///   <item>Returns <c>int32</c>: 0 = success, 1..7 = distinct error codes.</item>
///   <item>Input strings are UTF-8 byte spans (<c>ReadOnlySpan&lt;byte&gt;</c> +
///   length), NOT NUL-terminated.</item>
///   <item><c>sf_verify_license_token</c>: caller-allocated output buffer + capacity in,
///   actual plaintext length out.</item>
///   <item>Hardware fingerprint + balance MAC: caller-allocated
///   64-byte hex output, returned as ASCII chars.</item>
///   <item>Balance key: caller-allocated 32-byte output.</item>
/// </list>
///
/// On a build where the native library is absent (dev), <see cref="IsAvailable"/> is false
/// and callers fall back to the managed path.
/// </summary>
internal static partial class NativeLicenseInterop
{
    private const string LibraryName = "sf_license_verifier";

    /// <summary>True if the native library is loadable.</summary>
    public static bool IsAvailable { get; } = TryProbe();

    // ---- LibraryImport declarations (NO CharSet — UTF-8 byte spans) ----

    [LibraryImport(LibraryName, EntryPoint = "sf_verify_license_token")]
    private static unsafe partial int sf_verify_license_token(
        ReadOnlySpan<byte> token_utf8,
        nuint token_len,
        ReadOnlySpan<byte> public_key_b64,
        nuint public_key_b64_len,
        Span<byte> payload_out,
        nuint payload_out_capacity,
        out nuint payload_out_actual_len);

    [LibraryImport(LibraryName, EntryPoint = "sf_compute_hw_fingerprint")]
    private static unsafe partial int sf_compute_hw_fingerprint(
        ReadOnlySpan<byte> parts_utf8,
        nuint parts_len,
        Span<byte> out_hex,
        nuint out_hex_capacity);

    [LibraryImport(LibraryName, EntryPoint = "sf_derive_balance_key")]
    private static unsafe partial int sf_derive_balance_key(
        ReadOnlySpan<byte> label_utf8,
        nuint label_len,
        ReadOnlySpan<byte> machine_id_utf8,
        nuint machine_id_len,
        ReadOnlySpan<byte> bundled_key_utf8,
        nuint bundled_key_len,
        Span<byte> out_key,
        nuint out_key_capacity);

    [LibraryImport(LibraryName, EntryPoint = "sf_compute_balance_mac")]
    private static unsafe partial int sf_compute_balance_mac(
        ReadOnlySpan<byte> key,
        nuint key_len,
        ReadOnlySpan<byte> payload_utf8,
        nuint payload_len,
        Span<byte> out_hex,
        nuint out_hex_capacity);

    [LibraryImport(LibraryName, EntryPoint = "sf_verify_machine_key")]
    private static unsafe partial int sf_verify_machine_key(
        ReadOnlySpan<byte> fp_hex,
        nuint fp_len,
        ReadOnlySpan<byte> candidate,
        nuint cand_len);

    // ---- Public wrappers ----

    /// <summary>
    /// Verifies a license token via the native Rust verifier.
    /// Throws <see cref="NativeVerifyException"/> on a non-zero native return code.
    /// </summary>
    public static byte[] Verify(string token, string publicKeyBase64)
    {
        var tokenBytes = Encoding.UTF8.GetBytes(token);
        var pubBytes = Encoding.UTF8.GetBytes(publicKeyBase64);
        // Allocate a conservatively large output buffer — payloads are <1 KB in practice.
        var buffer = new byte[1024];
        // rc is widened to long only for the comparison; the native return is int32.
        long rc = sf_verify_license_token(
            tokenBytes, (nuint)tokenBytes.Length,
            pubBytes, (nuint)pubBytes.Length,
            buffer, (nuint)buffer.Length,
            out var actual);
        if (rc != 0)
            throw new NativeVerifyException((int)rc);
        // Copies just the reported length so trailing unused buffer bytes are not parsed as JSON.
        return buffer.AsSpan(0, (int)actual).ToArray();
    }

    /// <summary>
    /// Derives the canonical hardware fingerprint. <paramref name="partsJoinedByUnitSeparator"/>
    /// is the unit-separator-joined part list. Returns the 64-char hex fingerprint
    /// (ASCII).
    /// </summary>
    public static string ComputeHwFingerprint(string partsJoinedByUnitSeparator)
    {
        var partsBytes = Encoding.UTF8.GetBytes(partsJoinedByUnitSeparator);
        // Fixed 64 bytes: the native ABI writes exactly 64 ASCII hex chars, and all 64 are read
        // back.
        var outBuffer = new byte[64];

        long rc = sf_compute_hw_fingerprint(partsBytes, (nuint)partsBytes.Length, outBuffer, 64);
        if (rc != 0)
            throw new NativeVerifyException((int)rc);

        // Assumes the whole buffer was filled on success; there is no length out-parameter.
        return Encoding.ASCII.GetString(outBuffer, 0, 64);
    }

    /// <summary>
    /// Derives the 32-byte balance key BYTES (not hex — 256-bit, WITH the machine ID).
    /// </summary>
    public static byte[] DeriveBalanceKey(string label, string machineId, string bundledKey)
    {
        var labelBytes = Encoding.UTF8.GetBytes(label);
        var machineIdBytes = Encoding.UTF8.GetBytes(machineId);
        var bundledBytes = Encoding.UTF8.GetBytes(bundledKey);
        // Returned as raw bytes, not hex, to feed straight into ComputeBalanceMac as its key.
        var outKey = new byte[32];

        long rc = sf_derive_balance_key(
            labelBytes, (nuint)labelBytes.Length,
            machineIdBytes, (nuint)machineIdBytes.Length,
            bundledBytes, (nuint)bundledBytes.Length,
            outKey, 32);
        if (rc != 0)
            throw new NativeVerifyException((int)rc);

        return outKey;
    }

    /// <summary>
    /// Computes the balance transport-MAC (64-char hex, ASCII).
    /// </summary>
    public static string ComputeBalanceMac(byte[] key, string payload)
    {
        var payloadBytes = Encoding.UTF8.GetBytes(payload);
        var outBuffer = new byte[64];

        long rc = sf_compute_balance_mac(
            key, (nuint)key.Length,
            payloadBytes, (nuint)payloadBytes.Length,
            outBuffer, 64);
        if (rc != 0)
            throw new NativeVerifyException((int)rc);

        return Encoding.ASCII.GetString(outBuffer, 0, 64);
    }

    /// <summary>
    /// Verifies a machine-key candidate. Returns true ONLY when the native call returns 0;
    /// false on any other return code. A short/suspect fingerprint is caller error (the provider
    /// throws) — NEVER masked as false here.
    /// </summary>
    public static bool VerifyMachineKey(string fpHex, string candidateKey)
    {
        var fpBytes = Encoding.UTF8.GetBytes(fpHex);
        var candBytes = Encoding.UTF8.GetBytes(candidateKey);

        long rc = sf_verify_machine_key(fpBytes, (nuint)fpBytes.Length,
                                        candBytes, (nuint)candBytes.Length);
        // Collapses every error code into false; callers cannot tell a bad key from a native
        // error.
        return rc == 0;
    }

    // ---- Availability probe ----

    private static bool TryProbe()
    {
        try
        {
            // Cheap probe: derive a throwaway fingerprint. If the library is absent,
            // LibraryImport throws DllNotFoundException.
            var probe = new byte[1];
            var unused = new byte[64];
            unchecked
            {
                // Zero length means the single probe byte is never read; only loadability matters,
                // so the return code is ignored.
                sf_compute_hw_fingerprint(probe, 0, unused, 64);
            }
            return true;
        }
        catch (DllNotFoundException)
        {
            // Run once by the static property initializer; a false result is cached for the
            // process lifetime.
            return false;
        }
        catch (Exception)
        {
            // Any other error (e.g. symbol not found) — treat as unavailable.
            return false;
        }
    }
}

/// <summary>
/// Carries the raw native return code so callers can map it to their own messages.
/// </summary>
internal class NativeVerifyException : Exception
{
    public int Code { get; }

    public NativeVerifyException(int code) : base($"Native verifier returned {code}")
    {
        Code = code;
    }
}
