using System.Net;

namespace Brivizo.Tests;

/// <summary>
/// The rules under the online jobs of API, against answers made up per request: origin fallback,
/// download redirects, polling, cookie scope, receipts, and the payment return check.
/// </summary>
public sealed class APIRuleTests
{
    const string Main = "https://brivizo.com/", Second = "https://brivizo.jpghd.com/";

    /// <summary>Answers every request with the given function and records the addresses asked for.</summary>
    sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public readonly List<HttpRequestMessage> Requests = [];
        public List<string> Asked => Requests.Select(r => r.RequestUri!.ToString()).ToList();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            Requests.Add(request);
            return Task.FromResult(answer(request));
        }
    }

    static HttpResponseMessage Json(string body, HttpStatusCode status = HttpStatusCode.OK) => new(status) { Content = new StringContent(body) };

    static bool OnMain(HttpRequestMessage request) => request.RequestUri!.Host == "brivizo.com";

    [Fact]
    public async Task AnUnavailableMainOriginFallsBackOnceAndThePreferenceMovesOnlyOnARecognisedAnswer()
    {
        // A 5xx, then a catalog the second origin is known to give: the next call starts there.
        var server = new Server(r => OnMain(r) ? Json("", HttpStatusCode.ServiceUnavailable) : Json("""{"lng_dict":{"price_compare":{}}}"""));
        using (var api = new API(server, server)) { await api.PriceCatalogJSON(); await api.PriceCatalogJSON(); }
        Assert.Equal([Main + "conf", Second + "conf", Second + "conf"], server.Asked);

        // A refused connection, then an unknown page: the next call starts on the main origin again.
        server = new Server(r => OnMain(r) ? throw new HttpRequestException(HttpRequestError.ConnectionError) : Json("{}"));
        using (var api = new API(server, server)) { await api.PriceCatalogJSON(); await api.PriceCatalogJSON(); }
        Assert.Equal([Main + "conf", Second + "conf", Main + "conf", Second + "conf"], server.Asked);

        // A plain 4xx is the service's answer and is not asked again elsewhere.
        server = new Server(_ => Json("", HttpStatusCode.NotFound));
        using (var api = new API(server, server)) await Assert.ThrowsAsync<HttpRequestException>(() => api.PriceCatalogJSON());
        Assert.Single(server.Requests);
    }

    [Fact]
    public async Task ADownloadFollowsFiveRedirectsRefusesASixthAndKeepsNoPartialFile()
    {
        // /n/k sends on to the relative "k-1"; /n/0 holds the bytes, /part a partial answer.
        var server = new Server(r =>
        {
            var last = r.RequestUri!.Segments[^1];
            if (r.RequestUri.AbsolutePath == "/part") return new(HttpStatusCode.PartialContent) { Content = new ByteArrayContent([1, 2]) };
            if (last == "0") return new(HttpStatusCode.OK) { Content = new ByteArrayContent([7, 8, 9]) };
            var redirect = new HttpResponseMessage(HttpStatusCode.Found);
            redirect.Headers.Location = new Uri((int.Parse(last) - 1).ToString(), UriKind.Relative);
            return redirect;
        });
        using var api = new API(server, server);
        var folder = Directory.CreateTempSubdirectory("brivizo-download-").FullName;
        try
        {
            var file = Path.Combine(folder, "five.png");
            await api.Download("https://files.example/n/5", file);
            Assert.Equal([7, 8, 9], File.ReadAllBytes(file));
            Assert.Equal("https://files.example/n/0", server.Asked[^1]);
            // A file already at the destination is refused and kept as it was.
            await Assert.ThrowsAsync<IOException>(() => api.Download("https://files.example/n/0", file));
            Assert.Equal([7, 8, 9], File.ReadAllBytes(file));

            await Assert.ThrowsAsync<IOException>(() => api.Download("https://files.example/n/6", Path.Combine(folder, "six.png")));
            Assert.Equal("https://files.example/n/1", server.Asked[^1]);

            var partial = Path.Combine(folder, "part.png");
            await Assert.ThrowsAsync<IOException>(() => api.Download("https://files.example/part", partial));
            Assert.False(File.Exists(partial));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task PollKeepsKnownStatesAndLeavesOutUnknownOnesAndResultsWithoutHttps()
    {
        var server = new Server(_ => Json("""
            {"a":["new","",""],"b":["process","",""],"c":["success","https://files.example/c.png",123],"d":["error","",""],
             "e":["paused","",""],"f":["success","http://files.example/f.png",5]}
            """));
        using var api = new API(server, server);
        var states = await api.Poll(["a", "b", "c", "d", "e", "f"]);
        Assert.Equal(new Dictionary<string, RemoteState>
        {
            ["a"] = new(TaskState.Waiting, null),
            ["b"] = new(TaskState.Processing, null),
            ["c"] = new(TaskState.Complete, "https://files.example/c.png", 123),
            ["d"] = new(TaskState.Failed, null),
        }, states);
    }

    [Fact]
    public async Task TheSessionCookieReachesBothTrustedHostsAndAForeignDomainIsDiscarded()
    {
        // The main origin sets the cookies, then fails once so the second origin answers.
        var calls = 0;
        var server = new Server(r =>
        {
            var response = ++calls == 2 ? Json("", HttpStatusCode.BadGateway) : Json("{}");
            if (calls == 1) foreach (var cookie in new[] { "brivizo_sid=abc; Path=/", "pref=1; Path=/" }) response.Headers.TryAddWithoutValidation("Set-Cookie", cookie);
            // The second origin names its parent domain, which a cookie parser would accept.
            if (calls == 3) response.Headers.TryAddWithoutValidation("Set-Cookie", "brivizo_sid=gone; Domain=jpghd.com");
            return response;
        });
        using var api = new API(server, server);
        await api.PriceCatalogJSON();
        await api.PriceCatalogJSON();
        Assert.Equal(Second + "conf", server.Asked[2]);
        Assert.Equal("brivizo_sid=abc", server.Requests[2].Headers.GetValues("Cookie").Single());
        Assert.Equal(
            [("brivizo_sid", "abc", "brivizo.com"), ("brivizo_sid", "abc", "brivizo.jpghd.com"), ("pref", "1", "brivizo.com")],
            api.BrowserCookies().Select(c => (c.Name, c.Value, c.Domain)).Order());
    }

    [Fact]
    public async Task AReceiptLinkIsResolvedAgainstTheMainOrigin()
    {
        var server = new Server(_ => Json("""{"user":{"username":"ann"},"orders":[{"oid":"1","goods":"basic","pay_time":"","receipt_url":"order/abc"}]}"""));
        using var api = new API(server, server);
        Assert.Equal(Main + "order/abc", Assert.Single((await api.Profile()).Account.Purchases).Receipt);
    }

    [Fact]
    public void APaymentReturnsOnlyToTheServiceOriginsOutsideTheOrderEntry()
    {
        Assert.True(PaymentNavigation.IsTrustedReturn(new Uri(Main + "user")));
        Assert.True(PaymentNavigation.IsTrustedReturn(new Uri(Second + "user")));
        foreach (var url in new[] { Main + "stripe_order?goods=pro", "http://brivizo.com:443/user", "https://brivizo.com:8443/user", "https://brivizo.example/user" })
            Assert.False(PaymentNavigation.IsTrustedReturn(new Uri(url)), url);
    }
}
