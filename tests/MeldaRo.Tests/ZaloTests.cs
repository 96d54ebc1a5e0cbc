/*
 * The state route returns 32 lowercase hex characters. Posting the same code twice returns the
 * same userId, so a code maps to one account that is made on first use with an email starting
 * "zalo_". An empty code is refused with 422.
 */
using System.Text.RegularExpressions;

namespace MeldaRo.Tests;

public class ZaloTests : IClassFixture<StandInFactory>
{
    private readonly StandInFactory _factory;

    public ZaloTests(StandInFactory factory) => _factory = factory;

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

        await client.PostJson("/api/auth/zalo", new { code = "" }, 422);
    }
}
