// The stand-in server's own Program would clash with the API's.
extern alias StandIns;

using StandIns::MeldaRo.StandIns;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

namespace MeldaRo.Tests;

/// <summary>
/// The program with Zalo and the three AI providers pointed at the stand-in server, run in process.
/// </summary>
public class StandInFactory : ApiFactory
{
    private readonly WebApplication _standIns = StartStandIns();

    private static WebApplication StartStandIns()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        StandInEndpoints.Map(app);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    private string Url => _standIns.Urls.Single() + "/";

    protected override IDictionary<string, string?> Settings => new Dictionary<string, string?>
    {
        ["Zalo:OAuthBaseUrl"] = Url,
        ["Zalo:GraphBaseUrl"] = Url,
        ["Ai:OpenAI:BaseUrl"] = Url,
        ["Ai:Gemini:BaseUrl"] = Url,
        ["Ai:Claude:BaseUrl"] = Url,
    };

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        _standIns.StopAsync().GetAwaiter().GetResult();
    }
}
