using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using IxvaRen;
using IxvaRen.SignIn;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Graph.Tests;

/// <summary>
/// The sign-in stand-in (signing in alice) and the Graph stand-in checking its tokens, on free ports over HTTPS, with the
/// development settings a try sets under --dev and an xdg-open first on PATH that runs stubs/SignInServer/browser.sh.
/// Contacts.Tests and Mail.Tests take this file too, each with its own runsettings naming SSL_CERT_FILE.
/// </summary>
public class StandIns : IAsyncLifetime
{
    readonly int _expiresIn;
    public StandIns() : this(3600) { }
    /// <summary>Access tokens that live <paramref name="expiresIn"/> seconds.</summary>
    protected StandIns(int expiresIn) => _expiresIn = expiresIn;

    readonly List<WebApplication> _apps = [];
    public Uri SignIn { get; private set; } = null!;
    public HttpClient Http { get; } = new();
    static readonly HttpClient NoRedirect = new(new HttpClientHandler { AllowAutoRedirect = false });
    public const string ClientId = "graph-tests";
    static readonly AppIdentity Identity = new("Contacts", "com.obtara.contacts");

    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public async Task InitializeAsync()
    {
        int signInPort = FreePort(), graphPort = FreePort();
        var certificate = s_certificate;
        _apps.Add(SignInServer.SignInStandIn.Build(signInPort, "alice", certificate, _expiresIn));
        _apps.Add(GraphServer.GraphStandIn.Build(graphPort, $"https://127.0.0.1:{signInPort}", certificate));
        foreach (var app in _apps) await app.StartAsync();
        SignIn = new Uri($"https://127.0.0.1:{signInPort}/");
        // The development settings a try sets under --dev.
        Environment.SetEnvironmentVariable("CONTACTS_GRAPH_ROOT", $"https://127.0.0.1:{graphPort}/v1.0/");
        Environment.SetEnvironmentVariable("MAIL_GRAPH_ROOT", $"https://127.0.0.1:{graphPort}/v1.0/");
        Environment.SetEnvironmentVariable("CONTACTS_MICROSOFT_AUTHORITY", new Uri(SignIn, "common/").ToString());
        Environment.SetEnvironmentVariable("MAIL_MICROSOFT_AUTHORITY", new Uri(SignIn, "common/").ToString());
        AppMode.Initialize(Identity, ["--dev"]);
        var bin = Directory.CreateTempSubdirectory("graph-tests-bin-").FullName;
        var browser = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/SignInServer/browser.sh"));
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\nexec sh '{browser}' \"$1\"\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    static X509Certificate2 s_certificate = null!;

    /// <summary>Made when the test assembly loads, before this process's first TLS use reads SSL_CERT_FILE.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Trust() => s_certificate = Certificate();

    /// <summary>
    /// A certificate for 127.0.0.1 and localhost from a new CA, written to the SSL_CERT_FILE the test host was started
    /// with (graph.runsettings), so this process trusts the stand-ins as a try trusts them with SSL_CERT_FILE.
    /// </summary>
    static X509Certificate2 Certificate()
    {
        var trusted = Environment.GetEnvironmentVariable("SSL_CERT_FILE")
            ?? throw new InvalidOperationException("Run with graph.runsettings, which names SSL_CERT_FILE.");
        DateTimeOffset from = DateTimeOffset.UtcNow.AddDays(-1), to = from.AddDays(8);
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=Graph.Tests CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
        using var ca = caRequest.CreateSelfSigned(from, to);
        var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        File.WriteAllText(trusted, ca.ExportCertificatePem());
        return request.Create(ca, from, to, RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(key);
    }

    /// <summary>An access token from the stand-in's sign-in, as OAuthService gets one (the browser follows the redirect).</summary>
    public async Task<string> SignInAsync()
    {
        var provider = OAuthProvider.Microsoft("https://graph.microsoft.com/Contacts.ReadWrite") is var p ? p with
        {
            AuthorizationEndpoint = new Uri(SignIn, p.AuthorizationEndpoint.AbsolutePath),
            TokenEndpoint = new Uri(SignIn, p.TokenEndpoint.AbsolutePath),
        } : null!;
        // The browser follows the https sign-in page's redirect to the http loopback address (HttpClient won't by itself).
        var oauth = new OAuthService(Http, uri =>
        {
            _ = Task.Run(async () => await Http.GetAsync((await NoRedirect.GetAsync(uri)).Headers.Location));
            return Task.CompletedTask;
        },
            new Dictionary<string, OAuthClient>(), Identity);
        return (await oauth.SignInAsync(provider, new OAuthClient(ClientId), null, Soon)).AccessToken;
    }

    public Task RevokeAsync(string token) => Http.PostAsync(new Uri(SignIn, "revoke"),
        new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = token }));

    public static CancellationToken Soon => new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;

    public async Task DisposeAsync()
    {
        foreach (var app in _apps) await app.DisposeAsync();
    }
}
