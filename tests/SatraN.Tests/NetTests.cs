/*
 * Checks failure handling against a port that was just freed, so connections are refused.
 * HubClient.Me turns that into a HubException with code "network", while Net.SendAsync lets an
 * already-cancelled token's OperationCanceledException through.
 */
using System.Net;
using System.Net.Sockets;
using v2rayN.Desktop.Velrelor.Services;
using Xunit;

namespace SatraN.Tests;

public class NetTests
{
    [Fact]
    public async Task AnUnreachableHubIsANetworkErrorAndOnlyCancellationThrowsFromSend()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}";
        l.Stop();

        Assert.Equal("network", (await Assert.ThrowsAsync<HubException>(() => new HubClient(url, "t").Me())).Code);

        using var cts = new CancellationTokenSource();
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => Net.SendAsync(() => new HttpRequestMessage(HttpMethod.Get, url), cts.Token));
    }
}
