/*
 * Checks how SelvidorTargetConfigClient turns each kind of outcome of redeeming a code into a
 * SelvidorRedeemResult, with a fake handler instead of the network. Handler returns whatever its
 * delegate builds, or lets the delegate's exception escape from SendAsync; that is how refused
 * connections and timeouts are simulated.
 */
using System.Net;
using System.Text;
using RalriDor.Core.Selvidor;
using Xunit;

namespace RalriDor.Tests;

public sealed class SelvidorTests
{
    private sealed class Handler(Func<HttpResponseMessage> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => Task.FromResult(respond());
    }

    /// <summary>
    /// Every response is labelled application/json, even the HTML one, so the client cannot rely on
    /// the content type and must cope with a body that fails to parse.
    /// </summary>
    private static Task<SelvidorRedeemResult> Redeem(HttpStatusCode status, string body) =>
        new SelvidorTargetConfigClient(new HttpClient(new Handler(() =>
            new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") }))).RedeemCodeAsync("ABC-123");

    [Fact]
    public async Task EachResponseShapeReadsAsItsResultSays()
    {
        var ok = await Redeem(HttpStatusCode.OK,
            """{"target":{"key":{"type":"service_account"},"region":"EU","project":"p1","dataset":"d1"}}""");
        Assert.True(ok.Success);
        // A missing prefix comes back as an empty string, not null.
        Assert.Equal(("EU", "p1", "d1", ""), (ok.Region, ok.Project, ok.Dataset, ok.Prefix));
        Assert.Contains("service_account", ok.KeyJson);

        var rejected = await Redeem(HttpStatusCode.BadRequest, """{"error":{"code":"expired","message":"Code expired"}}""");
        Assert.Equal((false, "Code expired"), (rejected.Success, rejected.ErrorMessage));

        var html = await Redeem(HttpStatusCode.BadGateway, "<html>proxy</html>");
        // A body that is not JSON gives a fixed message that names only the status code, 502 here.
        Assert.Equal("Selvidor returned an unreadable response (HTTP 502).", html.ErrorMessage);

        var noKey = await Redeem(HttpStatusCode.OK, """{"target":{"region":"EU"}}""");
        // A 200 response without a key is still a failure.
        Assert.Equal((false, "Selvidor's response did not include a service-account key."), (noKey.Success, noKey.ErrorMessage));

        var down = await new SelvidorTargetConfigClient(new HttpClient(new Handler(() => throw new HttpRequestException("refused"))))
            .RedeemCodeAsync("x");
        Assert.Equal((false, "Could not reach Selvidor: refused"), (down.Success, down.ErrorMessage));

        // HttpClient reports its own timeout as a cancellation that the caller did not ask for.
        var timedOut = await new SelvidorTargetConfigClient(new HttpClient(new Handler(() => throw new TaskCanceledException("timed out"))))
            .RedeemCodeAsync("x");
        Assert.Equal((false, "Could not reach Selvidor: timed out"), (timedOut.Success, timedOut.ErrorMessage));
    }
}
