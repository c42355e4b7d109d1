using System.Net;
using System.Net.Sockets;
using Contacts.Core;
using Contacts.Core.Accounts;
using EwsServer;
using IxvaRen;
using IxvaRen.Exchange;

namespace Ews.Tests;

/// <summary>002's ExchangeAutodiscover against the stand-in's Autodiscover over HTTPS.</summary>
public class AutodiscoverTests
{
    static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task AnAddressAtTheStandInsDomainFindsItsEwsAddress()
    {
        // Its certificate, for ews.test too, is trusted as EwsHttps sets it up.
        await using var server = await EwsHttps.StartAsync("alice:alicepw");

        // ews.test is in no DNS: every name is dialled at the stand-in, as a hosts entry would. The rest is the
        // default handler's: no redirects followed, the credentials for that address only.
        HttpMessageHandler Handler(Uri uri, string user, string password) => new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            Credentials = new CredentialCache { { uri, "Basic", new NetworkCredential(user, password) } },
            ConnectCallback = async (_, ct) =>
            {
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                await socket.ConnectAsync(IPAddress.Loopback, server.HttpsPort, ct);
                return new NetworkStream(socket, ownsSocket: true);
            },
        };

        var found = await ExchangeAutodiscover.FindAsync("alice@ews.test", "alice", "alicepw", None, u => Handler(u, "alice", "alicepw"));
        Assert.Equal("https://ews.test/EWS/Exchange.asmx", found?.AbsoluteUri);
        // What was found is the stand-in's EWS: Contacts signs in there with the address as its user name.
        var settings = new AccountSettings { Kind = AccountKind.Exchange, UserName = "alice@ews.test", ServerUrl = found!.AbsoluteUri };
        Assert.Equal(1, await new EwsContactAccount(settings, "alicepw", Handler(found, "alice@ews.test", "alicepw")).VerifyAsync(None));

        var refused = await Assert.ThrowsAsync<AppException>(() =>
            ExchangeAutodiscover.FindAsync("alice@ews.test", "alice", "nope", None, u => Handler(u, "alice", "nope")));
        Assert.True(refused.IsAuthentication);
        Assert.Null(await ExchangeAutodiscover.FindAsync("carol@ews.test", "alice", "alicepw", None, u => Handler(u, "alice", "alicepw")));
    }
}
