/*
 * Turns a Zalo sign-in code into an ExternalUserInfo using two HTTP calls. First a POST to the
 * OAuth endpoint trades the code for an access token, then a GET to the Graph "me" endpoint uses
 * that token. The app credentials and both base addresses are read from Zalo:* settings on each
 * call.
 */
using System.Net.Http.Json;
using System.Text.Json;
using MeldaRo.Infrastructure.Identity.Models;
using Microsoft.Extensions.Configuration;

namespace MeldaRo.Infrastructure.Identity;

/// <summary>
/// Exchanges a Zalo sign-in code for the Zalo account behind it. Any failure, a missing setting
/// included, is an UnauthorizedAccessException.
/// </summary>
public class ZaloAuthService
{
    private readonly HttpClient _http;
    private readonly IConfiguration _configuration;

    public ZaloAuthService(HttpClient http, IConfiguration configuration)
    {
        _http = http;
        _configuration = configuration;
    }

    public async Task<ExternalUserInfo> ExchangeCodeAsync(string code, CancellationToken cancellationToken)
    {
        var appId = _configuration["Zalo:AppId"];
        var appSecret = _configuration["Zalo:AppSecret"];
        var oauthBase = _configuration["Zalo:OAuthBaseUrl"];
        var graphBase = _configuration["Zalo:GraphBaseUrl"];
        // All four settings are checked before any request is sent.
        if (string.IsNullOrWhiteSpace(appId) || string.IsNullOrWhiteSpace(appSecret)
            || string.IsNullOrWhiteSpace(oauthBase) || string.IsNullOrWhiteSpace(graphBase))
            throw new UnauthorizedAccessException("Zalo sign-in is not configured.");

        try
        {
            // The relative path resolves against the base path. A base path of /api/ gives
            // /api/v4/access_token, while /api without the trailing slash gives /v4/access_token.
            using var tokenRequest = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(oauthBase), "v4/access_token"))
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["app_id"] = appId,
                    ["code"] = code,
                    ["grant_type"] = "authorization_code",
                }),
            };
            // The app secret is sent in a secret_key header, not in the form body.
            tokenRequest.Headers.Add("secret_key", appSecret);
            using var tokenResponse = await _http.SendAsync(tokenRequest, cancellationToken);
            // The body is parsed before the status is checked, so an error response with a
            // non-JSON body ends as a JsonException and reaches the catch below.
            var token = await tokenResponse.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
            // A body that is not an object, or one without access_token, gives null, which is
            // refused in the same way as an error status.
            var accessToken = token.ValueKind == JsonValueKind.Object && token.TryGetProperty("access_token", out var at)
                ? at.GetString() : null;
            if (!tokenResponse.IsSuccessStatusCode || string.IsNullOrEmpty(accessToken))
                throw new UnauthorizedAccessException("Zalo refused the sign-in code.");

            using var meRequest = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(graphBase), "v2.0/me?fields=id,name"));
            // The token is sent in an access_token header rather than a query parameter.
            meRequest.Headers.Add("access_token", accessToken);
            using var meResponse = await _http.SendAsync(meRequest, cancellationToken);
            var me = await meResponse.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
            var id = me.ValueKind == JsonValueKind.Object && me.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
            if (!meResponse.IsSuccessStatusCode || string.IsNullOrEmpty(id))
                throw new UnauthorizedAccessException("Zalo did not return the account.");

            return new ExternalUserInfo
            {
                Provider = "zalo",
                ProviderId = id,
                // No '@', so /register can never create this address.
                Email = $"zalo_{id}",
                Name = me.TryGetProperty("name", out var name) ? name.GetString() : null,
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException or NotSupportedException)
        {
            // A TaskCanceledException, whether from an HttpClient timeout or from
            // cancellationToken, is also reported as a failed sign-in, with the underlying message
            // appended.
            throw new UnauthorizedAccessException("Zalo sign-in failed: " + ex.Message);
        }
    }
}
