namespace MeldaRo.Application.DTOs.Licenses;

public class RedeemLicenseRequest
{
    /// <summary>
    /// Token defaults to empty, while HwFingerprint stays null when omitted.
    /// </summary>
    public string Token { get; set; } = string.Empty;
    /// <summary>Bind credit/gói vào máy này (tuỳ chọn; nếu bỏ trống dùng mã máy tính tại server).</summary>
    public string? HwFingerprint { get; set; }
}
