// A stand-in for an Exchange server, for tests and tries on this machine: Exchange Web Services (SOAP) at
// /EWS/Exchange.asmx and Autodiscover at /autodiscover/autodiscover.xml, on 127.0.0.1. It is not Exchange:
// it was written from the calls that 001's EwsContactAccount, 002's EwsClient and ExchangeAutodiscover and
// 005's EwsAccount make, answers only those operations, and keeps each user's folders, contacts and messages
// in memory for as long as it runs (see Mailbox.cs).
//
//   dotnet run --project stubs/EwsServer -- --port 10080 [--https-port 10443] --user alice:alicepw --user bob:bobpw
//       [--host ews.test ...] [--cert-out FILE]
//
// --port: plain HTTP. --https-port: HTTPS too, with a certificate made once per process for localhost, 127.0.0.1
// and every --host (and autodiscover.HOST); --cert-out writes that certificate (never its key) as PEM, to be
// trusted through SSL_CERT_DIR or SSL_CERT_FILE. Sign-in is HTTP Basic: a request without credentials gets
// 401 with a Basic challenge. A login may be the user name, name@any.domain or DOMAIN\name.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace EwsServer;

public sealed class EwsStandIn : IAsyncDisposable
{
    static readonly XNamespace AutodiscoverNs = "http://schemas.microsoft.com/exchange/autodiscover/responseschema/2006";
    static readonly XNamespace OutlookNs = "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a";
    static readonly XNamespace RequestNs = "http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006";

    readonly WebApplication _app;
    readonly Server _server;

    EwsStandIn(WebApplication app, Server server)
    {
        _app = app;
        _server = server;
    }

    /// <summary>https://127.0.0.1:PORT/EWS/Exchange.asmx with HTTPS, else http://127.0.0.1:PORT/EWS/Exchange.asmx</summary>
    public Uri EwsUrl { get; private set; } = null!;

    public int HttpsPort { get; private set; }

    public static async Task Main(string[] args)
    {
        int port = 0;
        int? httpsPort = null;
        string? certOut = null;
        List<string> users = [], hosts = [];
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--https-port": httpsPort = int.Parse(args[i + 1]); break;
                case "--user": users.Add(args[i + 1]); break;
                case "--host": hosts.Add(args[i + 1]); break;
                case "--cert-out": certOut = args[i + 1]; break;
                default: Console.Error.WriteLine("unknown option " + args[i]); Environment.Exit(2); break;
            }
        }
        if (args.Length % 2 != 0 || users.Count == 0)
        {
            Console.Error.WriteLine("usage: EwsServer --port N [--https-port N] --user NAME:PASSWORD ... [--host NAME ...] [--cert-out FILE]");
            Environment.Exit(2);
        }
        await using var server = await StartAsync(port, httpsPort, users, hosts, certOut);
        Console.WriteLine("EWS stand-in: " + server.EwsUrl + (httpsPort is null ? "" : ", HTTPS on port " + server.HttpsPort));
        await server._app.WaitForShutdownAsync();
    }

    /// <param name="users">"name:password" each.</param>
    /// <param name="hosts">Extra DNS names for the certificate.</param>
    /// <param name="certOut">
    /// Where to write the certificate, before listening: the first TLS use in a process reads the trusted
    /// certificates once, and starting HTTPS is one.
    /// </param>
    public static async Task<EwsStandIn> StartAsync(int port, int? httpsPort, IEnumerable<string> users,
        IEnumerable<string>? hosts = null, string? certOut = null)
    {
        var certificate = httpsPort is null ? null : CertificateFor(hosts ?? []);
        if (certOut != null) await File.WriteAllTextAsync(certOut, certificate!.ExportCertificatePem() + "\n");
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, port);
            if (certificate != null) k.Listen(IPAddress.Loopback, httpsPort!.Value, l => l.UseHttps(certificate));
        });
        var app = builder.Build();
        var server = new Server(users.Select(u => u.Split(':', 2)).ToDictionary(u => u[0], u => u[1], StringComparer.OrdinalIgnoreCase));
        var standIn = new EwsStandIn(app, server);
        app.Run(standIn.HandleAsync);
        await app.StartAsync();
        var ports = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.Select(a => new Uri(a)).ToList();
        standIn.EwsUrl = new Uri(ports.OrderBy(u => u.Scheme != "https").First(), "/EWS/Exchange.asmx");
        standIn.HttpsPort = ports.FirstOrDefault(u => u.Scheme == "https")?.Port ?? 0;
        return standIn;
    }

    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, X509Certificate2> Made = new();

    /// <summary>The certificate for these host names, made once per process, so that a test process can trust it
    /// before its first stand-in starts.</summary>
    public static X509Certificate2 CertificateFor(IEnumerable<string> hosts) =>
        Made.GetOrAdd(string.Join(' ', hosts), _ => MakeCertificate(hosts));

    static X509Certificate2 MakeCertificate(IEnumerable<string> hosts)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=EWS stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        foreach (var host in hosts)
        {
            names.AddDnsName(host);
            names.AddDnsName("autodiscover." + host);
        }
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
    }

    async Task HandleAsync(HttpContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var path = request.Path.Value ?? "";
        bool ews = path.Equals("/EWS/Exchange.asmx", StringComparison.OrdinalIgnoreCase);
        if (!ews && !path.Equals("/autodiscover/autodiscover.xml", StringComparison.OrdinalIgnoreCase))
        {
            response.StatusCode = 404;
            response.ContentType = "text/plain";
            await response.WriteAsync("404 Not Found");
            return;
        }
        if (request.Method != "POST")
        {
            response.StatusCode = 405;
            return;
        }
        var user = _server.SignIn(request.Headers.Authorization.ToString());
        if (user is null)
        {
            response.StatusCode = 401;
            response.Headers.WWWAuthenticate = "Basic realm=\"" + request.Host.Host + "\"";
            return;
        }
        XElement body;
        try
        {
            body = XElement.Parse(await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync());
        }
        catch (XmlException)
        {
            response.StatusCode = 400;
            return;
        }
        XElement reply;
        if (ews)
        {
            (reply, var fault) = _server.Call(user, body);
            if (fault) response.StatusCode = 500;
        }
        else reply = Autodiscover(request, body);
        response.ContentType = "text/xml; charset=utf-8";
        await response.WriteAsync(new XDocument(new XDeclaration("1.0", "utf-8", null), reply).ToString(SaveOptions.DisableFormatting));
    }

    /// <summary>
    /// The Outlook Autodiscover answer for the address asked about: this server's EWS address, as reached
    /// (scheme and host of the request), for an address whose local part is one of the users.
    /// </summary>
    XElement Autodiscover(HttpRequest request, XElement body)
    {
        var address = body.Descendants(RequestNs + "EMailAddress").FirstOrDefault()?.Value.Trim() ?? "";
        var at = address.LastIndexOf('@');
        if (at <= 0 || !_server.HasUser(address[..at]))
        {
            return new XElement(AutodiscoverNs + "Autodiscover", new XElement(AutodiscoverNs + "Response",
                new XElement(AutodiscoverNs + "Error", new XAttribute("Time", DateTime.UtcNow.ToString("HH:mm:ss.fffffff")),
                    new XAttribute("Id", "1"), new XElement(AutodiscoverNs + "ErrorCode", 500),
                    new XElement(AutodiscoverNs + "Message", "The e-mail address cannot be found."),
                    new XElement(AutodiscoverNs + "DebugData"))));
        }
        var ewsUrl = request.Scheme + "://" + request.Host + "/EWS/Exchange.asmx";
        return new XElement(AutodiscoverNs + "Autodiscover", new XElement(OutlookNs + "Response",
            new XElement(OutlookNs + "User",
                new XElement(OutlookNs + "DisplayName", address[..at]),
                new XElement(OutlookNs + "EMailAddress", address)),
            new XElement(OutlookNs + "Account",
                new XElement(OutlookNs + "AccountType", "email"),
                new XElement(OutlookNs + "Action", "settings"),
                new XElement(OutlookNs + "Protocol",
                    new XElement(OutlookNs + "Type", "EXCH"),
                    new XElement(OutlookNs + "Server", request.Host.Host),
                    new XElement(OutlookNs + "EwsUrl", ewsUrl)))));
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
