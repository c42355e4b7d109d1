/*
 * Tests for OAuthService against a local sign-in server that is started once for the class on a
 * free loopback port and signs in alice. They cover sign-in returning tokens, refresh with a
 * rotated refresh token and a token cache, and a revoked refresh token turning into an
 * authentication error. The StandIn fixture starts the server. On() points a provider's endpoints
 * at it, and Service() supplies a launcher that fetches the authorization URL in the background.
 * IntrospectAsync and the revoke call talk to the server directly to check or invalidate tokens.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using IxvaRen;
using IxvaRen.SignIn;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace SignIn.Tests;

/// <summary>The sign-in stand-in on a free port, signing in alice, for the whole class.</summary>
public sealed class StandIn : IAsyncLifetime
{
    /// <summary>
    /// Null until InitializeAsync builds the server, which is why DisposeAsync checks it.
    /// </summary>
    WebApplication? _app;
    public Uri Base { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Port 0 makes the system choose a free port, which is read and then released so the
        // server can bind to it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _app = SignInServer.SignInStandIn.Build(port, "alice");
        await _app.StartAsync();
        // Base is set only after the server has started.
        Base = new Uri($"http://127.0.0.1:{port}/");
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }
}

public sealed class OAuthServiceTests(StandIn standIn) : IClassFixture<StandIn>
{
    static readonly AppIdentity App = new("Contacts", "com.obtara.contacts");
    static readonly OAuthClient Client = new("test-client", "test-secret");
    /// <summary>
    /// One client is shared by the service, the background browser fetch and the introspection
    /// calls.
    /// </summary>
    readonly HttpClient _http = new();

    /// <summary>The provider's endpoints on the stand-in, keeping their own paths.</summary>
    OAuthProvider On(OAuthProvider provider) => provider with
    {
        AuthorizationEndpoint = new Uri(standIn.Base, provider.AuthorizationEndpoint.AbsolutePath),
        TokenEndpoint = new Uri(standIn.Base, provider.TokenEndpoint.AbsolutePath),
    };

    /// <summary>
    /// What the launcher does: starts the browser and returns; the browser (here a fetch that follows
    /// the redirect, as stubs/SignInServer/browser.sh does) lands on the loopback address later.
    /// </summary>
    OAuthService Service(bool preconnect = false) => new(_http, async uri =>
    {
        if (preconnect)
        {
            // A browser's preconnect: a connection to the loopback address, reset unused.
            var redirect = new Uri(System.Web.HttpUtility.ParseQueryString(uri.Query)["redirect_uri"]!);
            using var probe = new TcpClient();
            await probe.ConnectAsync(redirect.Host, redirect.Port);
            // A zero-second linger makes disposal reset the connection instead of closing it, so
            // the service's listener must survive this and still accept the real redirect.
            probe.LingerState = new LingerOption(true, 0);
        }
        // Not awaited, so the launcher returns before the redirect arrives and SignInAsync has to
        // wait on its listener.
        _ = Task.Run(() => _http.GetAsync(uri));
    }, new Dictionary<string, OAuthClient>(), App);

    async Task<JsonNode> IntrospectAsync(string token)
    {
        using var response = await _http.PostAsync(new Uri(standIn.Base, "introspect"),
            new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = token }));
        // The server answers with JSON; the tests read its "active" and "username" fields.
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    /// <summary>
    /// Each use creates a new 30-second token, so a sign-in or refresh that never completes fails
    /// the test.
    /// </summary>
    static CancellationToken Soon => new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    [Fact]
    public async Task SignInReturnsTokensForTheSignedInUser()
    {
        var signIn = await Service(preconnect: true).SignInAsync(On(OAuthProvider.Google("https://www.googleapis.com/auth/carddav")), Client, "alice@localhost", Soon);

        Assert.Equal("alice@localhost", signIn.Email);
        Assert.NotNull(signIn.RefreshToken);
        // The expiry must fall about an hour after now.
        Assert.InRange(signIn.ExpiresAt, DateTimeOffset.UtcNow.AddMinutes(55), DateTimeOffset.UtcNow.AddMinutes(61));
        var check = await IntrospectAsync(signIn.AccessToken);
        Assert.True(check["active"]!.GetValue<bool>());
        Assert.Equal("alice", check["username"]!.GetValue<string>());
    }

    [Fact]
    public async Task RefreshIssuesANewTokenSavesTheRotatedRefreshTokenAndCachesIt()
    {
        // Microsoft's provider redirects to "localhost" rather than 127.0.0.1.
        var provider = On(OAuthProvider.Microsoft("https://outlook.office.com/IMAP.AccessAsUser.All"));
        var signIn = await Service().SignInAsync(provider, Client, null, Soon);
        // A separate service starts with an empty cache, so the first call must refresh against
        // the server.
        var oauth = Service();
        string? saved = null;
        // The callback records the rotated refresh token that the refresh returns.
        var account = new OAuthAccount(Guid.NewGuid(), Client, signIn.RefreshToken!, token => saved = token);

        var access = await oauth.GetAccessTokenAsync(provider, account, Soon);

        Assert.NotEqual(signIn.AccessToken, access);
        Assert.True((await IntrospectAsync(access))["active"]!.GetValue<bool>());
        Assert.NotNull(saved);
        Assert.NotEqual(signIn.RefreshToken, saved);
        // A fresh token is served from the cache, with no second refresh.
        Assert.Equal(access, await oauth.GetAccessTokenAsync(provider, account with { RefreshToken = "unknown" }, Soon));
    }

    [Fact]
    public async Task RefusedRefreshAsksToSignInAgain()
    {
        var provider = On(OAuthProvider.Google("https://mail.google.com/"));
        var signIn = await Service().SignInAsync(provider, Client, null, Soon);
        // Revoking the refresh token on the server makes the next refresh fail.
        await _http.PostAsync(new Uri(standIn.Base, "revoke"),
            new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = signIn.RefreshToken! }));

        // A new service has nothing cached, so the call goes to the server and meets the revoked
        // token.
        var error = await Assert.ThrowsAsync<AppException>(() =>
            Service().GetAccessTokenAsync(provider, new OAuthAccount(Guid.NewGuid(), Client, signIn.RefreshToken!), Soon));

        Assert.True(error.IsAuthentication);
        Assert.Contains("Google sign-in has expired or was revoked", error.Message);
    }
}
