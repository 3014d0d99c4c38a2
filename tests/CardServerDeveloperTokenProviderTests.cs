/*
 * Tests CardServerDeveloperTokenProvider, which gets a developer token by POSTing to a server
 * whose base address comes from a delegate, caches it, retries 429 answers and turns failures into
 * MusicKitException codes. The fake Server handler records every request and replays scripted
 * answers, so each test controls what the server says and counts how many requests were made.
 */
using System.Net;
using System.Net.Http;
using Melvitix.MusicKit;
using Xunit;

public class CardServerDeveloperTokenProviderTests
{
    /// <summary>
    /// Round-trip ISO 8601 text an hour ahead, so a freshly minted token is not yet near expiry.
    /// </summary>
    private static readonly string Later = DateTimeOffset.UtcNow.AddHours(1).ToString("o");

    /// <summary>Answers each request with the next of its answers, the last one repeated.</summary>
    private sealed class Server(params (HttpStatusCode Status, string Body)[] answers) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request);
            // Request n takes answer n, capped at the last one: with two answers, the third
            // request uses index min(3, 2) - 1 = 1.
            var (status, body) = answers[Math.Min(Requests.Count, answers.Length) - 1];
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
        }
    }

    private static CardServerDeveloperTokenProvider Provider(Server server, string? baseUrl = "https://cards.test") =>
        new(new HttpClient(server), () => baseUrl, TimeSpan.FromMilliseconds(1));

    /// <summary>
    /// With $$, single braces stay literal JSON and double braces interpolate.
    /// </summary>
    private static (HttpStatusCode, string) Token(string token, string expiresAt) =>
        (HttpStatusCode.OK, $$"""{"token":"{{token}}","expiresAt":"{{expiresAt}}"}""");

    [Fact]
    public async Task MintsWithAPostUnderTheBasePathAndServesTheCacheUntilForcedOrInvalidated()
    {
        var server = new Server(Token("jwt", Later));
        // The base address has a path, and the token endpoint is appended below /cards/ instead of
        // replacing it.
        var provider = Provider(server, "https://cards.test/cards/");

        var token = await provider.GetTokenAsync();
        Assert.Equal("jwt", token.Token);
        // The cached object itself is returned, and no second request is made.
        Assert.Same(token, await provider.GetTokenAsync());
        Assert.Single(server.Requests);
        Assert.Equal(HttpMethod.Post, server.Requests[0].Method);
        Assert.Equal("https://cards.test/cards/api/v1/shazam/token", server.Requests[0].RequestUri!.ToString());

        // forceRefresh makes the second request, and Invalidate empties the cache so the next call
        // makes the third.
        await provider.GetTokenAsync(forceRefresh: true);
        provider.Invalidate();
        await provider.GetTokenAsync();
        Assert.Equal(3, server.Requests.Count);
    }

    [Fact]
    public async Task RetriesA429AndFailsWith429WhenItPersistsPastMaxRetries()
    {
        // One 429 is retried, and the second answer supplies the token.
        var recovering = new Server((HttpStatusCode.TooManyRequests, ""), Token("jwt", Later));
        Assert.Equal("jwt", (await Provider(recovering).GetTokenAsync()).Token);

        var busy = new Server((HttpStatusCode.TooManyRequests, ""));
        var error = await Assert.ThrowsAsync<MusicKitException>(() => Provider(busy).GetTokenAsync());
        Assert.Equal("429", error.Code);
        // A 429 that keeps coming gives the first try plus MaxRetries retries, then the code
        // "429".
        Assert.Equal(CardServerDeveloperTokenProvider.MaxRetries + 1, busy.Requests.Count);
    }

    [Fact]
    public async Task AnEmptyOrNonHttpAddressFailsBeforeAnyRequest()
    {
        var server = new Server(Token("jwt", Later));
        // An empty address and a non-HTTP scheme both fail with TOKEN_PROVIDER_FAILED before
        // anything is sent.
        foreach (var address in new[] { "", "ftp://cards.test" })
        {
            var error = await Assert.ThrowsAsync<MusicKitException>(() => Provider(server, address).GetTokenAsync());
            Assert.Equal("TOKEN_PROVIDER_FAILED", error.Code);
        }

        Assert.Empty(server.Requests);
    }

    /// <summary>
    /// The server's error.code becomes the code. For SHAZAM_NOT_CONFIGURED the message mentions the
    /// missing Apple key, while FORBIDDEN keeps the server's text. A body that is not JSON gives
    /// the status as the code, and a blank token on 200 is rejected.
    /// </summary>
    [Theory]
    [InlineData(500, """{"error":{"code":"SHAZAM_NOT_CONFIGURED","message":"x"}}""", "SHAZAM_NOT_CONFIGURED", "no Apple key")]
    [InlineData(403, """{"error":{"code":"FORBIDDEN","message":"Not this app."}}""", "FORBIDDEN", "Not this app.")]
    [InlineData(502, "<html>Bad gateway</html>", "502", "HTTP 502")]
    [InlineData(200, """{"token":" ","expiresAt":"2030-01-01T00:00:00Z"}""", "TOKEN_PROVIDER_FAILED", "empty developer token")]
    public async Task AFailedMintCarriesTheCodeItSays(int status, string body, string code, string message)
    {
        var provider = Provider(new Server(((HttpStatusCode)status, body)));

        var error = await Assert.ThrowsAsync<MusicKitException>(() => provider.GetTokenAsync());

        Assert.Equal(code, error.Code);
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task AnExpiryThatCannotBeParsedFallsBackToAShortOne()
    {
        // "soon" can't be parsed, so the expiry falls about five minutes ahead.
        var token = await Provider(new Server(Token("jwt", "soon"))).GetTokenAsync();

        Assert.InRange(token.ExpiresAt, DateTimeOffset.UtcNow.AddMinutes(4), DateTimeOffset.UtcNow.AddMinutes(6));
    }
}
