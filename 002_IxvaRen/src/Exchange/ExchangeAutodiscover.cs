using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace IxvaRen.Exchange;

/// <summary>
/// Lets a user give an Exchange account an address instead of an EWS
/// URL.
///
/// The lookup asks the domain part of the address, at
/// `{domain}` and then at `autodiscover.{domain}`, over HTTPS. When
/// neither answers, a plain HTTP request to `autodiscover.{domain}` may
/// redirect to an HTTPS endpoint inside the same domain, which is then
/// asked. An answer can redirect to another address or another
/// autodiscover URL, or name an Exchange URL (`EXPR`/`EXCH`/`WEB`), and
/// the whole thing tops out at ten hops.
/// </summary>
public static class ExchangeAutodiscover
{
    private static readonly XNamespace RequestNs =
        "http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006";

    private static readonly XNamespace ResponseNs =
        "http://schemas.microsoft.com/exchange/autodiscover/responseschema/2006";

    private static readonly XNamespace OutlookNs =
        "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a";

    private const int MaxHops = 10;

    /// <returns>
    /// The Exchange service URL the address's domain publishes, or null
    /// when there isn't one. Throws when the mailbox turns out to be
    /// Exchange Online, or when a server refused the credentials.
    /// </returns>
    /// <param name="userName">The account name the mailbox is being added under.</param>
    /// <param name="password">Only presented over HTTPS.</param>
    /// <param name="handlerFor">
    /// The handler to reach an autodiscover endpoint with. By default one
    /// that doesn't follow redirects and offers the credentials over
    /// HTTPS (NTLM, Negotiate or Basic).
    /// </param>
    public static async Task<Uri> FindAsync(
        string email,
        string userName,
        string password,
        CancellationToken ct,
        Func<Uri, HttpMessageHandler> handlerFor = null)
    {
        // Built per endpoint, so the default handler's credentials are bound to the one URI being
        // asked.
        handlerFor ??= uri => DefaultHandler(uri, userName, password);
        var address = email.Trim();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var state = new Lookup();
        // Stops when an address comes round again (case-insensitively), so redirect loops end
        // before MaxHops does.
        for (var hop = 0; hop < MaxHops && seen.Add(address); hop++)
        {
            var domain = Domain(address);
            if (domain is null) return null;

            Answer answer = null;
            foreach (var url in new[]
                     {
                         $"https://{domain}/autodiscover/autodiscover.xml",
                         $"https://autodiscover.{domain}/autodiscover/autodiscover.xml",
                     })
            {
                // The first endpoint that answers wins, so autodiscover.{domain} is asked only
                // when the bare domain gives nothing.
                answer = await AskAsync(new(url), address, handlerFor, state, ct);
                if (answer is not null) break;
            }
            if (answer is null && await HttpRedirectAsync(domain, handlerFor, ct) is { } redirected)
                answer = await AskAsync(redirected, address, handlerFor, state, ct);
            // With no answer the loop ends, and what was recorded in state decides between
            // throwing and returning null.
            if (answer is null) break;

            if (answer.EwsUrl is { } ews)
            {
                // Checked here too, because a redirect address can lead to a domain whose answer
                // points at Exchange Online.
                if (ExchangeOnline.IsHost(ews.Host)) throw ExchangeOnline.Error(ews.Host);
                return ews;
            }
            if (answer.RedirectAddress is not { } redirectAddress) break;
            address = redirectAddress;
        }

        // Exchange Online is reported ahead of a refused sign-in. Both are reported only when no
        // EWS URL was found.
        if (state.ExchangeOnline is { } online) throw ExchangeOnline.Error(online);
        if (state.Refused is { } refused)
            throw new AppException(
                refused + " didn't accept the user name or password. Try DOMAIN\\user, or your full address.",
                null)
            {
                IsAuthentication = true,
            };
        return null;
    }

    private static async Task<Answer> AskAsync(
        Uri endpoint,
        string address,
        Func<Uri, HttpMessageHandler> handlerFor,
        Lookup state,
        CancellationToken ct)
    {
        // This hop count is per call and separate from the one in FindAsync, so each endpoint may
        // follow up to ten redirects of its own.
        for (var hop = 0; hop < MaxHops; hop++)
        {
            // Checked on every pass, so a redirect to plain HTTP is dropped before the address is
            // posted.
            if (endpoint.Scheme != Uri.UriSchemeHttps) return null;
            if (ExchangeOnline.IsHost(endpoint.Host))
            {
                // ??= keeps the first host seen across the whole lookup.
                state.ExchangeOnline ??= endpoint.Host;
                return null;
            }

            HttpResponseMessage response;
            try
            {
                using var http = new HttpClient(handlerFor(endpoint)) { Timeout = TimeSpan.FromSeconds(20) };
                var request = new XDocument(new XElement(
                    RequestNs + "Autodiscover",
                    new XElement(
                        RequestNs + "Request",
                        new XElement(RequestNs + "EMailAddress", address),
                        new XElement(RequestNs + "AcceptableResponseSchema", OutlookNs.NamespaceName))));
                using var content = new StringContent(
                    request.ToString(SaveOptions.DisableFormatting),
                    Encoding.UTF8,
                    "text/xml");
                response = await http.PostAsync(endpoint, content, ct);
            }
            catch (Exception exception)
                when (exception is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
            {
                return null;
            }

            using (response)
            {
                // A refusal is only recorded, so the other endpoints are still tried before it is
                // reported.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    state.Refused ??= endpoint.Host;
                    return null;
                }
                if (response.StatusCode is HttpStatusCode.MovedPermanently or HttpStatusCode.Found
                        or HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect
                        or HttpStatusCode.PermanentRedirect
                    && response.Headers.Location is { } location)
                {
                    // A relative Location is resolved against the current endpoint. The next pass
                    // then re-checks its scheme and host.
                    endpoint = location.IsAbsoluteUri ? location : new(endpoint, location);
                    continue;
                }
                if (!response.IsSuccessStatusCode) return null;

                XElement document;
                try
                {
                    document = XElement.Parse(await response.Content.ReadAsStringAsync(ct));
                }
                catch (XmlException)
                {
                    return null;
                }

                // Prefers Account directly under Response, and otherwise takes the first Account
                // anywhere in the document.
                var account = document.Element(ResponseNs + "Response")?.Element(OutlookNs + "Account")
                              ?? document.Descendants(OutlookNs + "Account").FirstOrDefault();
                if (account is null) return null;

                switch (account.Element(OutlookNs + "Action")?.Value.Trim())
                {
                    // An empty RedirectAddr fails the guard and falls through to the EWS URL
                    // lookup below.
                    case "redirectAddr"
                        when account.Element(OutlookNs + "RedirectAddr")?.Value.Trim() is { Length: > 0 } redirectAddress:
                        return new(null, redirectAddress);
                    // The new URL goes back through the loop, so it gets the same HTTPS and
                    // Exchange Online checks.
                    case "redirectUrl"
                        when Uri.TryCreate(account.Element(OutlookNs + "RedirectUrl")?.Value.Trim(),
                                           UriKind.Absolute,
                                           out var next):
                        endpoint = next;
                        continue;
                }

                return EwsUrl(account) is { } url ? new(url, null) : null;
            }
        }

        return null;
    }

    /// <summary>
    /// The account's HTTPS EWS URL, preferring the `EXPR`, then `EXCH`,
    /// then `WEB` protocol, and otherwise the first one listed.
    /// </summary>
    private static Uri EwsUrl(XElement account)
    {
        // Only absolute HTTPS URLs survive. A protocol without a Type gets "", so it can win only
        // through the first-listed fallback.
        var protocols = account.Elements(OutlookNs + "Protocol")
            .Select(p => (Type: p.Element(OutlookNs + "Type")?.Value.Trim() ?? string.Empty,
                          Url: p.Element(OutlookNs + "EwsUrl")?.Value.Trim()))
            .Where(p => Uri.TryCreate(p.Url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
            .ToList();
        foreach (var type in new[] { "EXPR", "EXCH", "WEB" })
        {
            // When no protocol matches, FirstOrDefault yields a default tuple whose Url is null.
            if (protocols.FirstOrDefault(p => p.Type == type).Url is { } url) return new(url);
        }
        return protocols.Count > 0 ? new(protocols[0].Url) : null;
    }

    /// <summary>
    /// Asks `autodiscover.{domain}` over plain HTTP for a redirect, and
    /// only takes one that lands on HTTPS inside the same domain.
    /// </summary>
    private static async Task<Uri> HttpRedirectAsync(
        string domain,
        Func<Uri, HttpMessageHandler> handlerFor,
        CancellationToken ct)
    {
        var uri = new Uri($"http://autodiscover.{domain}/autodiscover/autodiscover.xml");
        try
        {
            using var http = new HttpClient(handlerFor(uri)) { Timeout = TimeSpan.FromSeconds(10) };
            // Only the status and Location header are used, so the body is never read.
            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            if (response.StatusCode is not (HttpStatusCode.MovedPermanently or HttpStatusCode.Found
                    or HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect
                    or HttpStatusCode.PermanentRedirect)
                || response.Headers.Location is not { } location)
                return null;
            var target = location.IsAbsoluteUri ? location : new Uri(uri, location);
            return target.Scheme == Uri.UriSchemeHttps && InDomain(target.Host, domain) ? target : null;
        }
        catch (Exception exception)
            when (exception is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    public static string Domain(string address)
    {
        var at = address.LastIndexOf('@');
        var domain = at > 0 ? address[(at + 1)..].Trim().TrimEnd('.').ToLowerInvariant() : string.Empty;
        return domain.Length > 0 && domain.Contains('.') && Uri.CheckHostName(domain) == UriHostNameType.Dns
                   ? domain
                   : null;
    }

    /// <summary>
    /// The "." boundary matters: for "example.com", "mail.example.com" matches but "badexample.com"
    /// does not.
    /// </summary>
    private static bool InDomain(string host, string domain) =>
        host.Equals(domain, StringComparison.OrdinalIgnoreCase)
        || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);

    private static HttpMessageHandler DefaultHandler(Uri uri, string userName, string password)
    {
        // Redirects are left to the callers so every hop passes their scheme and host checks.
        var handler = new SocketsHttpHandler { AllowAutoRedirect = false };
        // Credentials are attached only for HTTPS and a non-empty password, and only for this
        // URI's prefix.
        if (uri.Scheme == Uri.UriSchemeHttps && password.Length > 0)
        {
            var credential = new NetworkCredential(userName, password);
            handler.Credentials = new CredentialCache
            {
                { uri, "NTLM", credential },
                { uri, "Negotiate", credential },
                { uri, "Basic", credential },
            };
        }
        return handler;
    }

    /// <summary>
    /// Holds the first refused host and the first Exchange Online host met anywhere in one
    /// FindAsync call.
    /// </summary>
    private sealed class Lookup
    {
        public string Refused { get; set; }

        public string ExchangeOnline { get; set; }
    }

    private sealed record Answer(Uri EwsUrl, string RedirectAddress);
}
