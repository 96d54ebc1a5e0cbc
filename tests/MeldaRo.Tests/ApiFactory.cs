/*
 * Runs the real application on an in-memory test server, giving each factory instance its own
 * temporary folder as content root and data directory. It also supplies small extension helpers
 * that send requests, assert the status and parse the body as JSON. ConfigureWebHost runs when the
 * host is first built: it creates the folder, copies the appsettings files into it, sets the data
 * directory, and then applies the Settings dictionary. Subclasses change configuration only by
 * overriding Settings. NewUserAsync registers a fresh account and returns a client that sends that
 * account's bearer token on every later request. The assembly attribute makes test collections run
 * one at a time.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeldaRo.Tests;

/// <summary>
/// The real program on a test server, with its own content root (wwwroot) and data dir.
/// </summary>
public class ApiFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// A new GUID under the temp folder gives every factory instance, subclasses included, a
    /// separate tree. DataDir and WebRoot are paths derived from it.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "meldaro-tests", Guid.NewGuid().ToString("N"));
    public string DataDir => Path.Combine(Root, "data");
    public string WebRoot => Path.Combine(Root, "wwwroot");

    /// <summary>Settings a test class adds before the first request.</summary>
    protected virtual IDictionary<string, string?> Settings => new Dictionary<string, string?>();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        Directory.CreateDirectory(Root);
        // The content root moves to Root, which is where the host looks for appsettings files, so
        // they are copied there from the test output folder.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "appsettings*.json"))
            File.Copy(file, Path.Combine(Root, Path.GetFileName(file)), overwrite: true);
        builder.UseContentRoot(Root);
        builder.UseSetting("MELDARO_DATA_DIR", DataDir);
        // These are applied after the data directory setting, so a subclass entry for the same key
        // replaces it.
        foreach (var (key, value) in Settings)
            builder.UseSetting(key, value);
    }

    /// <summary>Registers a new user and returns a client carrying its token.</summary>
    public async Task<HttpClient> NewUserAsync(string? email = null)
    {
        // When no email is given, the GUID-based address keeps repeated calls on a shared factory
        // from hitting the duplicate-email refusal (409).
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("/api/auth/register",
            new { email = email ?? $"u{Guid.NewGuid():N}@test.local", password = "password123" });
        // Throws if registration fails, for example when the given email is already registered.
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();
        client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", body.GetProperty("accessToken").GetString());
        return client;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // The temp tree is removed only after the host is disposed; an IOException during removal
        // is ignored.
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}

public static class HttpJson
{
    public static async Task<JsonElement> Json(this HttpResponseMessage response)
        => await response.Content.ReadFromJsonAsync<JsonElement>();

    public static async Task<JsonElement> PostJson(this HttpClient client, string url, object body, int expectedStatus = 200)
    {
        var response = await client.PostAsJsonAsync(url, body);
        Assert.Equal(expectedStatus, (int)response.StatusCode);
        // An empty body, such as a 204 reply, yields a default JsonElement (ValueKind Undefined)
        // instead of a parse error.
        return response.Content.Headers.ContentLength == 0 ? default : await response.Json();
    }

    public static async Task<JsonElement> GetJson(this HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        // Only 200 is accepted here; callers that expect another status use GetAsync directly.
        Assert.Equal(200, (int)response.StatusCode);
        return await response.Json();
    }
}
