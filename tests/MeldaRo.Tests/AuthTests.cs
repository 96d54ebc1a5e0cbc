/*
 * Checks registration, login and route protection over HTTP against one host shared by the class.
 */
using System.Net.Http.Json;

namespace MeldaRo.Tests;

public class AuthTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;

    public AuthTests(ApiFactory factory) => _factory = factory;

    [Fact]
    public async Task Register_then_login_and_their_refusals()
    {
        var client = _factory.CreateClient();
        // The email comes back lower-cased. The later lower-case duplicate gets 409 and an
        // upper-case login succeeds, so emails are compared after case is normalised.
        var created = await client.PostJson("/api/auth/register", new { email = "Ana@Test.local", password = "password123" }, 201);
        Assert.Equal("ana@test.local", created.GetProperty("email").GetString());
        Assert.False(string.IsNullOrEmpty(created.GetProperty("accessToken").GetString()));

        await client.PostJson("/api/auth/register", new { email = "ana@test.local", password = "password123" }, 409);
        // A five-character password is refused with 422.
        await client.PostJson("/api/auth/register", new { email = "bob@test.local", password = "short" }, 422);

        var login = await client.PostJson("/api/auth/login", new { email = "ANA@test.local", password = "password123" });
        Assert.Equal("User", login.GetProperty("role").GetString());
        await client.PostJson("/api/auth/login", new { email = "ana@test.local", password = "wrong-password" }, 401);
    }

    [Fact]
    public async Task Protected_routes_need_a_token_and_unknown_jobs_are_not_found()
    {
        var anonymous = _factory.CreateClient();
        // A request without a token gets 401.
        Assert.Equal(401, (int)(await anonymous.GetAsync("/api/Templates")).StatusCode);

        var client = await _factory.NewUserAsync();
        // With a valid token, a random job id gives 404.
        Assert.Equal(404, (int)(await client.GetAsync($"/api/jobs/{Guid.NewGuid()}")).StatusCode);
        var storage = await client.GetJson("/api/settings/storage");
        Assert.True(storage.GetProperty("maxUploadSizeBytes").GetInt64() > 0);
    }
}
