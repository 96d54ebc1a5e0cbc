extern alias StandIns;

using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace MeldaRo.Tests;

public class ZaloTests : IClassFixture<ZaloTests.Factory>
{
    /// <summary>The program with Zalo pointed at the stand-in server, started in process.</summary>
    public sealed class Factory : ApiFactory, IAsyncLifetime
    {
        private WebApplication? _standIns;
        private string _url = "";

        protected override IDictionary<string, string?> Settings => new Dictionary<string, string?>
        {
            ["Zalo:OAuthBaseUrl"] = _url,
            ["Zalo:GraphBaseUrl"] = _url,
        };

        public async Task InitializeAsync()
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            _standIns = builder.Build();
            StandIns::MeldaRo.StandIns.StandInEndpoints.Map(_standIns);
            await _standIns.StartAsync();
            _url = _standIns.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/";
        }

        async Task IAsyncLifetime.DisposeAsync() => await _standIns!.DisposeAsync();
    }

    private readonly Factory _factory;

    public ZaloTests(Factory factory) => _factory = factory;

    [Fact]
    public async Task A_zalo_code_signs_in_the_same_new_account_and_an_empty_code_is_refused()
    {
        var client = _factory.CreateClient();
        var state = (await client.GetJson("/api/auth/zalo/state")).GetProperty("state").GetString()!;
        Assert.Matches(new Regex("^[0-9a-f]{32}$"), state);

        var first = await client.PostJson("/api/auth/zalo", new { code = "code-123" });
        Assert.False(string.IsNullOrEmpty(first.GetProperty("accessToken").GetString()));
        Assert.StartsWith("zalo_", first.GetProperty("email").GetString());
        var again = await client.PostJson("/api/auth/zalo", new { code = "code-123" });
        Assert.Equal(first.GetProperty("userId").GetString(), again.GetProperty("userId").GetString());

        await client.PostJson("/api/auth/zalo", new { code = "" }, 401);
    }
}
