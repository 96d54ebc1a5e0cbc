/*
 * Tests licence endpoints on three hosts with different settings: the default offline factory, an
 * online one, and an online one with the perpetual edition turned on and a webhook secret. Each
 * kind is a class fixture, so one host of each kind is shared by all the tests here. The Db helper
 * opens a service scope, runs the given work, saves and returns the result. It is used both to
 * seed rows and to read users back. The tests cover refused token redemption, history ordering and
 * ownership, phone-based pickup, machine activation, and the webhook's checks and refusals.
 */
using System.Security.Cryptography;
using System.Text;
using MeldaRo.Application.Common.Interfaces;
using MeldaRo.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace MeldaRo.Tests;

/// <summary>Online, edition off, no webhook secret.</summary>
public class LicensesOnlineFactory : ApiFactory
{
    protected override IDictionary<string, string?> Settings => new Dictionary<string, string?>
    {
        ["OfflineMode"] = "false",
    };
}

/// <summary>Online with a webhook HMAC secret, machine-key edition on.</summary>
public class LicensesEditionFactory : ApiFactory
{
    /// <summary>
    /// The Send helper signs webhook bodies with this same value, so its signatures pass on this
    /// host.
    /// </summary>
    public const string WebhookSecret = "test-webhook-secret";

    protected override IDictionary<string, string?> Settings => new Dictionary<string, string?>
    {
        ["OfflineMode"] = "false",
        ["PerpetualEditionEnabled"] = "true",
        ["GalvomexPayHub:WebhookSecret"] = WebhookSecret,
    };
}

/// <summary>
/// xUnit builds one instance of each fixture for this class and disposes it after the class's tests
/// finish.
/// </summary>
public class LicensesTests : IClassFixture<ApiFactory>, IClassFixture<LicensesOnlineFactory>, IClassFixture<LicensesEditionFactory>
{
    private readonly ApiFactory _offline;
    private readonly LicensesOnlineFactory _online;
    private readonly LicensesEditionFactory _edition;

    public LicensesTests(ApiFactory offline, LicensesOnlineFactory online, LicensesEditionFactory edition)
        => (_offline, _online, _edition) = (offline, online, edition);

    private static async Task<T> Db<T>(ApiFactory factory, Func<IPaymentDbContext, Task<T>> work)
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IPaymentDbContext>();
        // SaveChangesAsync runs after every work item, so seeding lambdas need not save. For
        // read-only queries nothing is pending.
        var result = await work(db);
        await db.SaveChangesAsync();
        return result;
    }

    private static Task<User> UserByEmail(ApiFactory factory, string email)
        => Db(factory, db => db.Users.SingleAsync(u => u.Email == email));

    [Fact]
    public async Task Redeem_refuses_every_token_under_the_placeholder_key_and_is_absent_in_the_edition()
    {
        var client = await _offline.NewUserAsync();
        // The malformed token and the empty one both get 422, and the history stays empty, so no
        // redeemed record is written.
        await client.PostJson("/api/Licenses/redeem", new { token = "SFL-eyJ2IjoxfQ.c2lnbmF0dXJl" }, 422);
        await client.PostJson("/api/Licenses/redeem", new { token = "" }, 422);
        Assert.Equal(0, (await client.GetJson("/api/Licenses/history")).GetArrayLength());

        var editionClient = await _edition.NewUserAsync();
        // On the edition host the redeem route is absent (404).
        await editionClient.PostJson("/api/Licenses/redeem", new { token = "SFL-eyJ2IjoxfQ.c2lnbmF0dXJl" }, 404);
    }

    [Fact]
    public async Task History_lists_the_callers_licences_newest_first()
    {
        var client = await _offline.NewUserAsync("history@test.local");
        await _offline.NewUserAsync("other@test.local");
        var user = await UserByEmail(_offline, "history@test.local");
        var other = await UserByEmail(_offline, "other@test.local");
        await Db(_offline, db =>
        {
            // Two rows for the caller at different times and one for another user. Only the
            // caller's two may appear, and "new" must come before "old".
            db.RedeemedLicenses.AddRange(
                new RedeemedLicense { UserId = user.Id, Kind = "credit_pack", PackageCode = "old", Nonce = "n1", CreditsGranted = 5, RedeemedAt = DateTime.UtcNow.AddDays(-2) },
                new RedeemedLicense { UserId = user.Id, Kind = "subscription", PackageCode = "new", Nonce = "n2", DaysGranted = 30, RedeemedAt = DateTime.UtcNow },
                new RedeemedLicense { UserId = other.Id, Kind = "credit_pack", PackageCode = "theirs", Nonce = "n3", RedeemedAt = DateTime.UtcNow });
            return Task.FromResult(0);
        });

        var history = (await client.GetJson("/api/Licenses/history")).EnumerateArray().ToList();

        Assert.Equal(["new", "old"], history.Select(h => h.GetProperty("packageCode").GetString()));
        // The subscription row's days are carried through to the reply.
        Assert.Equal(30, history[0].GetProperty("daysGranted").GetInt32());
    }

    [Fact]
    public async Task Pickup_hands_a_pending_token_out_once_and_never_an_expired_one()
    {
        await Db(_offline, db =>
        {
            // One pickup is valid for another day and the other expired a minute ago.
            db.PendingLicensePickups.AddRange(
                new PendingLicensePickup { Phone = "0901234567", Token = "pickup-1", PackageCode = "pro", AmountVnd = 99000, ExpiresAt = DateTime.UtcNow.AddDays(1) },
                new PendingLicensePickup { Phone = "0907654321", Token = "pickup-2", PackageCode = "pro", AmountVnd = 99000, ExpiresAt = DateTime.UtcNow.AddMinutes(-1) });
            return Task.FromResult(0);
        });
        var client = _offline.CreateClient();

        // No phone gives 400 with code "phone_required".
        var missing = await client.GetAsync("/api/licenses/pickup");
        Assert.Equal(400, (int)missing.StatusCode);
        Assert.Equal("phone_required", (await missing.Json()).GetProperty("code").GetString());
        // An unknown phone gives 204 with no body.
        Assert.Equal(204, (int)(await client.GetAsync("/api/licenses/pickup?phone=0911111111")).StatusCode);
        // The encoded "+84 901 234 567" finds the row stored as "0901234567", so the lookup
        // normalises the country code and spaces before matching.
        var picked = await client.GetJson("/api/licenses/pickup?phone=%2B84%20901%20234%20567");
        Assert.Equal("pickup-1", picked.GetProperty("token").GetString());
        // Asking again with the same phone gives 204, so a token is handed out only once.
        Assert.Equal(204, (int)(await client.GetAsync("/api/licenses/pickup?phone=0901234567")).StatusCode);
        // The expired pickup is never returned.
        Assert.Equal(204, (int)(await client.GetAsync("/api/licenses/pickup?phone=0907654321")).StatusCode);
    }

    [Fact]
    public async Task Machine_code_and_activation_are_absent_without_the_edition_and_refused_without_a_fingerprint()
    {
        var client = await _offline.NewUserAsync();
        // On the offline host both the machine-code and activation routes are absent.
        Assert.Equal(404, (int)(await client.GetAsync("/api/Licenses/machine-code")).StatusCode);
        await client.PostJson("/api/Licenses/activate-machine", new { key = "ABCD-EFGH" }, 404);

        var editionClient = await _edition.NewUserAsync("machine@test.local");
        // On the edition host both routes are refused with 409, and the user's plan stays "free".
        Assert.Equal(409, (int)(await editionClient.GetAsync("/api/Licenses/machine-code")).StatusCode);
        await editionClient.PostJson("/api/Licenses/activate-machine", new { key = "ABCD-EFGH" }, 409);
        Assert.Equal("free", (await UserByEmail(_edition, "machine@test.local")).Plan);
    }

    [Fact]
    public async Task Webhook_checks_mode_secret_signature_and_event_and_grants_nothing_for_a_refused_token()
    {
        // The webhook is absent offline. Online without a secret it answers 500 with
        // "webhook_not_configured".
        await _offline.CreateClient().PostJson("/api/payment-webhook", new { @event = "order.approved" }, 404);
        var unconfigured = await _online.CreateClient().PostJson("/api/payment-webhook", new { @event = "order.approved" }, 500);
        Assert.Equal("webhook_not_configured", unconfigured.GetProperty("error").GetString());

        await _edition.NewUserAsync("buyer@test.local");
        var client = _edition.CreateClient();
        // Signs the exact body bytes with HMAC-SHA256 and sends lower-case hex after "sha256="
        // unless an explicit signature is passed. It returns the status and the body's "error"
        // value.
        async Task<(int Status, string? Error)> Send(string body, string? signature = null)
        {
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(LicensesEditionFactory.WebhookSecret));
            var request = new HttpRequestMessage(HttpMethod.Post, "/api/payment-webhook")
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            request.Headers.Add("X-GalvomexPay-Signature",
                signature ?? "sha256=" + Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(body))).ToLowerInvariant());
            var response = await client.SendAsync(request);
            return ((int)response.StatusCode, (await response.Json()).GetProperty("error").GetString());
        }

        // A bad signature gets 401. Correctly signed bodies get 200 with a reason: another event
        // is ignored, an approval without a token has none, and a token that fails checking is
        // invalid.
        Assert.Equal((401, "invalid_signature"), await Send("""{"event":"order.approved"}""", "0badc0de"));
        Assert.Equal((200, "ignored_event"), await Send("""{"event":"order.created"}"""));
        Assert.Equal((200, "no_license_token"), await Send("""{"event":"order.approved","customerIdentifier":"buyer@test.local"}"""));
        Assert.Equal((200, "invalid_license_token"), await Send(
            """{"event":"order.approved","customerIdentifier":"buyer@test.local","licenseToken":"SFL-eyJ2IjoxfQ.c2lnbmF0dXJl"}"""));

        // None of the refused calls gave the buyer credits or a redeemed-licence row.
        var buyer = await UserByEmail(_edition, "buyer@test.local");
        Assert.Equal(0, buyer.ExportCreditsBalance);
        Assert.Equal(0, await Db(_edition, db => db.RedeemedLicenses.CountAsync(r => r.UserId == buyer.Id)));
    }
}
