/*
 * Receives a payment-approval webhook, checks it, and turns it into a license grant for a user.
 * Control runs in a fixed order. The raw body is read, its HMAC-SHA256 signature is checked
 * against the configured secret, and only then is the body parsed as JSON. Only "order.approved"
 * events that carry a license token go further. The token goes through the verifier, and its nonce
 * is looked up in RedeemedLicenses. The user is found by email or ID, and LicenseGrantService
 * applies the grant. Apart from a bad signature (401) and a missing secret (500), every rejection
 * after the body is read returns 200 with ok=false.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Application.Services;
using MeldaRo.Domain.Entities;

namespace MeldaRo.API.Controllers;

/// <summary>
/// POST /api/payment-webhook — Galvomex Pay Hub → MeldaRo online backend.
///
/// Called by GalvomexPay.Hub when a payment order is approved.
/// Hub delivers a pre-signed license token bundled in the payload — MeldaRo
/// verifies the token and applies the grant.
///
/// Authentication: HMAC-SHA256 via X-GalvomexPay-Signature header.
/// AllowAnonymous: called server-to-server by Hub, no user JWT.
/// </summary>
[ApiController]
[Route("api/payment-webhook")]
[AllowAnonymous]
public class PaymentWebhookController : ControllerBase
{
    private readonly IPaymentDbContext _db;
    private readonly ILicenseKeyVerifier _verifier;
    private readonly IConfiguration _configuration;
    private readonly ILogger<PaymentWebhookController> _logger;
    /// <summary>
    /// Shared grant logic; this controller only passes it the verified token and the target user.
    /// </summary>
    private readonly LicenseGrantService _grants;

    public PaymentWebhookController(
        IPaymentDbContext db,
        ILicenseKeyVerifier verifier,
        IConfiguration configuration,
        ILogger<PaymentWebhookController> logger,
        LicenseGrantService grants)
    {
        _db = db;
        _verifier = verifier;
        _configuration = configuration;
        _logger = logger;
        _grants = grants;
    }

    [HttpPost]
    [EnableRateLimiting("payment-webhook")]
    [ProducesResponseType(200)]
    [ProducesResponseType(404)] // offline mode
    public async Task<IActionResult> Receive(CancellationToken cancellationToken)
    {
        // The offline check runs before the body is read, so in offline mode the endpoint answers
        // 404 and does no other work.
        if (string.Equals(_configuration["OfflineMode"], "true", StringComparison.OrdinalIgnoreCase))
            return NotFound();

        // ── 1. Read raw body for signature verification ───────────────────────────
        Request.EnableBuffering();
        // EnableBuffering makes the body seekable, so the read can start from position 0 and the
        // stream can be rewound afterwards.
        Request.Body.Position = 0;
        // leaveOpen: true keeps Request.Body open when the reader is disposed, so the rewind below
        // still works.
        using var reader = new StreamReader(Request.Body, Encoding.UTF8, leaveOpen: true);
        var rawBody = await reader.ReadToEndAsync(cancellationToken);
        // Rewinds the stream so any later reader of the body starts at the beginning.
        Request.Body.Position = 0;

        // The signature is computed over the exact raw text read above. Parsing and re-serialising
        // the body first could change bytes and break the match.
        var webhookSecret = _configuration["GalvomexPayHub:WebhookSecret"];
        if (!string.IsNullOrWhiteSpace(webhookSecret))
        {
            var sigHeader = Request.Headers["X-GalvomexPay-Signature"].ToString();
            // The signature is checked before deserialisation, so a body without a valid signature
            // is never parsed.
            if (!VerifySignature(rawBody, webhookSecret, sigHeader))
            {
                _logger.LogWarning("PaymentWebhook: HMAC signature mismatch — rejecting payload.");
                return Unauthorized(new { error = "invalid_signature" });
            }
        }
        else
        {
            // No secret configured in online mode → misconfiguration:
            // reject and log error so operator notices.
            _logger.LogError("PaymentWebhook: WebhookSecret missing in online mode — rejecting.");
            return StatusCode(500, new { error = "webhook_not_configured" });
        }

        // ── 2. Deserialise payload ────────────────────────────────────────────────
        HubWebhookPayload? payload;
        try
        {
            // Case-insensitive names let camelCase keys such as "orderId" bind to the PascalCase
            // properties.
            payload = JsonSerializer.Deserialize<HubWebhookPayload>(rawBody,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PaymentWebhook: payload deserialisation failed.");
            // Malformed JSON that passed the signature check still gets 200, with ok=false.
            return Ok(new { ok = false, error = "invalid_json" });
        }

        // The event match is exact and case-sensitive, so "Order.Approved" is ignored. The payload
        // is null when the body is the JSON literal null.
        if (payload is null || payload.Event != "order.approved")
        {
            _logger.LogInformation("PaymentWebhook: ignoring event '{Event}'", payload?.Event);
            return Ok(new { ok = true, error = "ignored_event" });
        }

        _logger.LogInformation(
            "PaymentWebhook: processing order.approved orderId={OrderId} refCode={RefCode} customer={Customer} pkg={Pkg}",
            payload.OrderId, payload.RefCode, payload.CustomerIdentifier, payload.PackageCode);

        // ── 3. Requires bundled license token — Hub must include it ───────────────
        if (string.IsNullOrWhiteSpace(payload.LicenseToken))
        {
            _logger.LogWarning(
                "PaymentWebhook: orderId={OrderId} — no licenseToken in payload. "
                + "Cannot apply grant without a verifiable token.",
                payload.OrderId);
            return Ok(new { ok = false, error = "no_license_token" });
        }

        // ── 4. Verify bundled license token ───────────────────────────────────────
        LicenseTokenPayload tokenPayload;
        try
        {
            // Verify either returns the token payload or throws InvalidLicenseTokenException. Only
            // that exception type is caught here; any other exception propagates.
            tokenPayload = _verifier.Verify(payload.LicenseToken);
        }
        catch (InvalidLicenseTokenException ex)
        {
            _logger.LogWarning(
                "PaymentWebhook: orderId={OrderId} — bundled licenseToken is invalid: {Msg}",
                payload.OrderId, ex.Message);
            return Ok(new { ok = false, error = "invalid_license_token" });
        }

        // ── 5. Idempotency — skip if nonce already redeemed ───────────────────────
        bool alreadyRedeemed = await _db.RedeemedLicenses
            .AnyAsync(r => r.Nonce == tokenPayload.Nonce, cancellationToken);

        // The idempotency key is the nonce from the verified token, not the order ID. A
        // redelivered payload with the same token returns ok=true with "already_applied".
        if (alreadyRedeemed)
        {
            _logger.LogInformation(
                "PaymentWebhook: orderId={OrderId} nonce already redeemed — idempotent OK.",
                payload.OrderId);
            return Ok(new { ok = true, error = "already_applied" });
        }

        // ── 6. Find target user via CustomerIdentifier (email or userId) ──────────
        var user = await FindUserAsync(payload.CustomerIdentifier, cancellationToken);
        if (user is null)
        {
            _logger.LogWarning(
                "PaymentWebhook: orderId={OrderId} — user not found for identifier '{Id}'. "
                + "Returning 200 so Hub stops retrying.",
                payload.OrderId, payload.CustomerIdentifier);
            return Ok(new { ok = false, error = "user_not_found" });
        }

        // ── 7. Apply grant AND record nonce atomically (one SaveChanges) ──────────
        await ApplyGrantAsync(user, tokenPayload, payload.ApprovedAt ?? DateTime.UtcNow, cancellationToken);

        // Reached only after ApplyGrantAsync completes without throwing.
        return Ok(new { ok = true });
    }

    private async Task<User?> FindUserAsync(string identifier, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(identifier)) return null;

        // Match the user's email or ID string.
        return await _db.Users
            .FirstOrDefaultAsync(u => u.Email == identifier || u.Id.ToString() == identifier, ct);
    }

    /// <summary>
    /// Passes the grant to LicenseGrantService with no hardware fingerprint. approvedAt is the
    /// Hub's ApprovedAt, or the current UTC time when the payload omits it.
    /// </summary>
    private async Task ApplyGrantAsync(
        User user, LicenseTokenPayload tokenPayload, DateTime approvedAt, CancellationToken ct)
    {
        // The grant rules, the balance signature and the nonce record live in LicenseGrantService,
        // which RedeemLicense shares.
        await _grants.ApplyGrantAsync(user, tokenPayload, approvedAt,
            hwFingerprint: null, // online webhook — no device fingerprint
            ct);

        // Logged only after the grant call returns. If it throws, this log is skipped and the
        // exception propagates out of Receive.
        _logger.LogInformation(
            "PaymentWebhook: grant applied — userId={UserId} kind={Kind} pkg={Pkg} nonce={Nonce}",
            user.Id, tokenPayload.Kind, tokenPayload.Code, tokenPayload.Nonce);
    }

    // ── HMAC verification ────────────────────────────────────────────────────────

    private static bool VerifySignature(string rawBody, string secret, string signatureHeader)
    {
        // An empty or missing header fails at once, without computing the HMAC.
        if (string.IsNullOrWhiteSpace(signatureHeader)) return false;

        var secretBytes = Encoding.UTF8.GetBytes(secret);
        var bodyBytes   = Encoding.UTF8.GetBytes(rawBody);

        using var hmac = new HMACSHA256(secretBytes);
        var computedHash = hmac.ComputeHash(bodyBytes);
        // Convert.ToHexString returns uppercase hex, so it is lowercased here. A 32-byte SHA-256
        // hash becomes 64 lowercase characters.
        var computedHex  = Convert.ToHexString(computedHash)
            .ToLowerInvariant();

        // Strip "sha256=" prefix if caller includes it
        var providedHex = signatureHeader.StartsWith("sha256=", StringComparison.OrdinalIgnoreCase)
            ? signatureHeader["sha256=".Length..]
            : signatureHeader;

        // Constant-time compare — CryptographicOperations.FixedTimeEquals requires byte[]
        var providedBytes  = Encoding.UTF8.GetBytes(providedHex.ToLowerInvariant());
        // The provided value was lowercased above, so an uppercase hex header compares equal to
        // the computed one.
        var computedBytes  = Encoding.UTF8.GetBytes(computedHex);
        // A header whose length differs from 64 hex characters is rejected before the fixed-time
        // comparison.
        if (providedBytes.Length != computedBytes.Length) return false;
        // FixedTimeEquals examines every byte whatever the content, so timing does not reveal how
        // many leading characters matched.
        return CryptographicOperations.FixedTimeEquals(providedBytes, computedBytes);
    }
}

/// <summary>
/// Minimal projection of the Hub's webhook payload.
/// </summary>
internal sealed class HubWebhookPayload
{
    /// <summary>
    /// If the JSON omits "event", this stays null and fails the "order.approved" check in Receive.
    /// </summary>
    public string Event { get; set; } = null!;
    public string OrderId { get; set; } = null!;
    public string RefCode { get; set; } = null!;
    /// <summary>
    /// A missing identifier stays null, FindUserAsync returns null for it, and the response is
    /// "user_not_found".
    /// </summary>
    public string CustomerIdentifier { get; set; } = null!;
    public string PackageCode { get; set; } = null!;
    public long? AmountVnd { get; set; }
    public string? LicenseToken { get; set; } // bundled signed license token
    /// <summary>
    /// When null, Receive uses DateTime.UtcNow as the approval time.
    /// </summary>
    public DateTime? ApprovedAt { get; set; }
}
