using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace IxvaRen.Exchange;

/// <summary>A SOAP error: the server refusing one item or folder.</summary>
public sealed class EwsException : AppException
{
    public EwsException(string code, string message) : base(message) => Code = code;

    public string Code { get; }
}

/// <summary>
/// An Exchange client that talks EWS over plain HTTPS. No client dependency at
/// all: `HttpClient` plus NTLM.
///
/// NTLM answers the 401 challenge with an extra round trip per connection;
/// `SocketsHttpHandler` pools and reuses the connection, so that is paid once
/// per connection, not once per request.
/// </summary>
public sealed class EwsClient : IDisposable
{
    public static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    public static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    public static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";

    readonly HttpClient _http;
    readonly AppIdentity _app;

    public EwsClient(Uri url, string userName, string password, AppIdentity app,
        HttpMessageHandler? handler = null)
    {
        Url = url;
        _app = app;
        if (handler is null)
        {
            var credential = new NetworkCredential(userName, password);
            var credentials = new CredentialCache
            {
                // Only for the server address the password was typed for.
                { url, "NTLM", credential },
                { url, "Negotiate", credential }, // Kerberos, where the domain runs it
            };
            // Basic sends the password itself, so only over https.
            if (url.Scheme == Uri.UriSchemeHttps)
                credentials.Add(url, "Basic", credential);
            handler = new SocketsHttpHandler
            {
                Credentials = credentials,
                PreAuthenticate = true, // saves a round trip when already authenticated
                // The default resolves DNS once per connection and holds it for
                // the life of the process.
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            };
        }
        // The handler is owned by this HttpClient and is disposed with it, including one that a
        // caller passes in.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(100) };
    }

    public Uri Url { get; }

    /// <summary>Normalize the server field into an EWS URL.</summary>
    public static Uri NormalizeUrl(string text)
    {
        var address = text.Trim();
        if (address.Length == 0)
            throw new AppException("Enter the Exchange server's address, such as mail.example.com.");
        if (!address.Contains("://", StringComparison.Ordinal))
            address = "https://" + address;
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            throw new AppException("Enter the Exchange server's address, such as mail.example.com.");
        // A bare host is the common case: point at the EWS endpoint itself.
        if (uri.AbsolutePath is "/" or "")
            uri = new Uri(uri, "/EWS/Exchange.asmx");
        return uri;
    }

    /// <summary>mail.contoso.com for user@contoso.com: the customary first guess.</summary>
    public static string GuessUrl(string address)
    {
        var at = address.LastIndexOf('@');
        var domain = at >= 0 ? address[(at + 1)..].Trim() : string.Empty;
        return domain.Length == 0 ? string.Empty : "https://mail." + domain + "/EWS/Exchange.asmx";
    }

    /// <summary>The body wrapped in a SOAP envelope, ready to post.</summary>
    public static string Envelope(XElement body) =>
        new XDocument(new XElement(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", Soap),
            new XAttribute(XNamespace.Xmlns + "t", Types),
            new XAttribute(XNamespace.Xmlns + "m", Messages),
            new XElement(Soap + "Header",
                // Pin the schema version the requests are written against.
                new XElement(Types + "RequestServerVersion",
                    new XAttribute("Version", "Exchange2013_SP1"))),
            new XElement(Soap + "Body", body))).ToString(SaveOptions.DisableFormatting);

    /// <summary>Post one operation and return its response element.</summary>
    public async Task<XElement> CallAsync(XElement body, CancellationToken ct, bool throwOnItemError = true)
    {
        using var content = new StringContent(Envelope(body), Encoding.UTF8, "text/xml");
        HttpResponseMessage response;
        try
        {
            response = await _http.PostAsync(Url, content, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            throw NetworkErrors.Describe(ex, Url.Host, _app, "Check the server address.");
        }
        using (response)
        {
            // A 401 at this point means the credentials were refused even after the challenge, so
            // it is reported as an authentication failure.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                throw new AppException(Url.Host + " didn't accept the user name or password. Try DOMAIN\\user, or your full address.")
                    { IsAuthentication = true };
            var text = await response.Content.ReadAsStringAsync(ct);
            XElement root;
            try
            {
                // The status code is checked only when the body does not parse, so an error status
                // that carries SOAP still reaches Check.
                root = XElement.Parse(text);
            }
            catch (XmlException)
            {
                // A web page instead of SOAP: this host has no EWS at that
                // path, or the request was redirected somewhere else.
                throw new AppException(response.StatusCode == HttpStatusCode.NotFound
                    ? Url.Host + " has no Exchange Web Services at " + Url.AbsolutePath + ". Check the server address."
                    : $"{Url.Host} answered {(int)response.StatusCode} {response.ReasonPhrase}. Check the server address.");
            }
            return Check(root, throwOnItemError);
        }
    }

    /// <summary>
    /// Turn SOAP faults into exceptions. A SOAP fault throws AppException; a
    /// response marked as an error throws EwsException unless the caller asked
    /// to handle item errors itself.
    /// </summary>
    public static XElement Check(XElement root, bool throwOnItemError = true)
    {
        // A SOAP fault always throws, even when the caller chose to handle item errors itself.
        if (root.Descendants(Soap + "Fault").FirstOrDefault() is { } fault)
            throw new AppException("Exchange: " + (fault.Element("faultstring")?.Value ?? "the request failed"));

        if (throwOnItemError)
        {
            // Only the first element marked as an error is reported; in a batch response, later
            // failures are not listed.
            if (root.Descendants().FirstOrDefault(e => e.Attribute("ResponseClass")?.Value == "Error") is { } error)
            {
                var code = error.Element(Messages + "ResponseCode")?.Value ?? "Error";
                throw new EwsException(code, "Exchange: " + (error.Element(Messages + "MessageText")?.Value ?? code));
            }
        }
        return root;
    }

    public void Dispose() => _http.Dispose();
}
