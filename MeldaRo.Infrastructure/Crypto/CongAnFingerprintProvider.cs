/*
 * Derives a stable per-machine identifier on Windows by reading two system identifiers, validating
 * them and hashing them together. GetFingerprint drives the flow: it returns the cached value if
 * there is one, otherwise reads both sources, whose failures turn into null, and passes them to
 * ComputeFingerprint, which throws when either is missing or degenerate. TryGetFingerprint turns
 * that exception into a false result.
 */
using System.Security.Cryptography;
using System.Text;
using MeldaRo.Application.Common.Interfaces;

namespace MeldaRo.Infrastructure.Crypto;

/// <summary>
/// Reads MachineGuid (HKLM\SOFTWARE\Microsoft\Cryptography) and Win32_ComputerSystemProduct.UUID
/// on Windows and produces a deterministic fingerprint:
///   fingerprint = SHA256("guid:{lower(MachineGuid)}" + U+001F + "uuid:{upper(SmbiosUuid)}").HexLower()
/// Empty or all-0 / all-f values for either component throw CongAnFingerprintUnavailableException.
/// </summary>
public sealed class CongAnFingerprintProvider : ICongAnFingerprintProvider
{
    private const string UnitSeparator = "\u001F"; // ASCII Unit Separator
    private const string DegenerateMissingMessage =
        "Máy này không có định danh phần cứng ổn định. Không thể kích hoạt.";

    /// <summary>
    /// Set only after a successful computation, so a failed attempt is retried on every later call.
    /// </summary>
    private string? _cached;

    public string GetFingerprint()
    {
        if (_cached is not null) return _cached;

        if (!OperatingSystem.IsWindows())
        {
            throw new CongAnFingerprintUnavailableException(DegenerateMissingMessage);
        }

        var guid = ReadMachineGuid();
        var uuid = ReadSmbiosUuid();
        var fp = ComputeFingerprint(guid, uuid);
        _cached = fp;
        return fp;
    }

    public bool TryGetFingerprint(out string fingerprint)
    {
        try
        {
            fingerprint = GetFingerprint();
            return true;
        }
        catch (CongAnFingerprintUnavailableException)
        {
            fingerprint = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// Hyphens are stripped and case is folded before testing, so
    /// "00000000-0000-0000-0000-000000000000", an all-"F" UUID and a string of only hyphens all
    /// count as degenerate.
    /// </summary>
    internal static bool IsDegenerate(string value)
    {
        var strip = value.Replace("-", "", StringComparison.Ordinal).ToLowerInvariant();
        if (strip.Length == 0) return true;
        if (strip.All(c => c == '0')) return true;
        if (strip.All(c => c == 'f')) return true;
        return false;
    }

    private static string? ReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // Any failure opening the key or reading the value yields null, which
            // ComputeFingerprint later rejects.
            return key?.GetValue("MachineGuid")?.ToString();
        }
        catch
        {
            return null;
        }
    }

    private static string? ReadSmbiosUuid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher(
                "SELECT UUID FROM Win32_ComputerSystemProduct");
            using var collection = searcher.Get();
            // Only the first returned instance is read; an empty result set falls through to the
            // final null.
            foreach (var obj in collection)
            {
                using (obj)
                {
                    var v = obj["UUID"]?.ToString();
                    return v;
                }
            }
        }
        catch
        {
            // ignore - treated as unavailable
        }
        return null;
    }

    internal static string ComputeFingerprint(string? guid, string? uuid)
    {
        // Whitespace-only values are rejected here because IsDegenerate does not strip spaces and
        // would pass them.
        if (string.IsNullOrWhiteSpace(guid) || IsDegenerate(guid))
            throw new CongAnFingerprintUnavailableException(DegenerateMissingMessage);
        if (string.IsNullOrWhiteSpace(uuid) || IsDegenerate(uuid))
            throw new CongAnFingerprintUnavailableException(DegenerateMissingMessage);

        // The two components are normalized to opposite cases, so identical IDs reported in
        // different case hash the same.
        var raw = $"guid:{guid.ToLowerInvariant()}{UnitSeparator}uuid:{uuid.ToUpperInvariant()}";
        var bytes = Encoding.UTF8.GetBytes(raw);
        var hash = SHA256.HashData(bytes);
        // A SHA-256 digest is 32 bytes, giving 64 hex characters; ToHexString emits uppercase,
        // hence the lowercasing.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

}
