namespace MeldaRo.Infrastructure.Crypto;

/// <summary>
/// URL-safe base64 without padding, as licence tokens carry it.
/// </summary>
internal static class Base64Url
{
    /// <summary>Throws FormatException when the text is not base64url.</summary>
    public static byte[] Decode(string value) => System.Buffers.Text.Base64Url.DecodeFromChars(value);
}
