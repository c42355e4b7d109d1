/*
 * Looks up a mailbox's EWS endpoint by POSTing an Autodiscover XML request for the address and
 * reading the returned Account element. FindAsync picks the hosts to try, AskAsync sends one
 * request and follows its redirects, and EwsUrl chooses among the protocol entries in a reply. A
 * single Lookup instance is passed to every AskAsync call in one search, so the first host that
 * answered 401 is remembered across hosts and addresses. A caller can supply handlerFor to control
 * the HTTP handler built for each URI.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace IxvaRen.Exchange;

/// <summary>
/// Finds an EWS endpoint from an email address and the Exchange password by
/// asking Autodiscover at the address's domain, then at its autodiscover host,
/// then through the plain HTTP redirect, following redirects as it goes.
/// </summary>
public static class ExchangeAutodiscover
{
    /// <summary>
    /// Bounds address redirects in FindAsync and, separately, redirects within each AskAsync call,
    /// so the worst-case request count is the product of the two limits.
    /// </summary>
    private const int MaxHops = 10;

    private static readonly XNamespace RequestNs =
        "http://schemas.microsoft.com/exchange/autodiscover/outlook/requestschema/2006";

    private static readonly XNamespace ResponseNs =
        "http://schemas.microsoft.com/exchange/autodiscover/responseschema/2006";

    /// <summary>
    /// Sent as the acceptable response schema and also used to read every Account, Action and
    /// Protocol element, so the request and the parsing must agree on it.
    /// </summary>
    private static readonly XNamespace OutlookNs =
        "http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a";

    /// <summary>
    /// Finds an EWS endpoint. A redirect to another address starts the search
    /// again for that address; an address already asked about ends it. When a
    /// server refused the credentials and nothing answered, that is reported.
    /// </summary>
    public static async Task<Uri?> FindAsync(
        string email,
        string userName,
        string password,
        CancellationToken ct,
        Func<Uri, HttpMessageHandler>? handlerFor = null)
    {
        // A caller-supplied factory replaces this default entirely, and userName and password are
        // then not used by this method.
        handlerFor ??= uri => DefaultHandler(uri, userName, password);

        var address = email.Trim();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var state = new Lookup();
        for (var hop = 0; hop < MaxHops && seen.Add(address); hop++)
        {
            var domain = Domain(address);
            // Returns straight away, so a 401 recorded on an earlier hop is not reported in this
            // case.
            if (domain is null)
            {
                return null;
            }

            Answer? answer = null;
            // Tried in order, and the first non-null answer wins: the bare domain first, then its
            // autodiscover host.
            string[] candidates =
            [
                "https://" + domain + "/autodiscover/autodiscover.xml",
                "https://autodiscover." + domain + "/autodiscover/autodiscover.xml",
            ];
            foreach (var candidate in candidates)
            {
                answer = await AskAsync(new Uri(candidate), address, handlerFor, state, ct);
                if (answer is not null)
                {
                    break;
                }
            }

            // The plain HTTP probe runs only when both HTTPS candidates gave no answer.
            if (answer is null && await HttpRedirectAsync(domain, handlerFor, ct) is { } redirected)
            {
                answer = await AskAsync(redirected, address, handlerFor, state, ct);
            }

            if (answer is null)
            {
                break;
            }

            if (answer.EwsUrl is not null)
            {
                return answer.EwsUrl;
            }

            if (answer.RedirectAddress is null)
            {
                break;
            }

            address = answer.RedirectAddress;
        }

        // Reached only when no EWS URL was found, including when some host did answer but its
        // redirect led nowhere.
        if (state.Refused is not null)
        {
            throw new AppException(
                state.Refused + " didn't accept the user name or password. Try DOMAIN\\user, or your full address.",
                null)
            {
                IsAuthentication = true,
            };
        }

        return null;
    }

    /// <summary>
    /// One Autodiscover POST, following HTTP redirects and redirectUrl answers
    /// for as long as they stay on HTTPS inside the address's domain. Anything
    /// that is not an answer returns null.
    /// </summary>
    private static async Task<Answer?> AskAsync(
        Uri endpoint,
        string address,
        Func<Uri, HttpMessageHandler> handlerFor,
        Lookup state,
        CancellationToken ct)
    {
        var uri = endpoint;
        var domain = Domain(address);
        for (var hop = 0; hop < MaxHops; hop++)
        {
            // Checked before every request, including after a Location header or a redirectUrl
            // answer, so leaving HTTPS or the domain ends the attempt.
            if (uri.Scheme != Uri.UriSchemeHttps || domain is null || !InDomain(uri.Host, domain))
            {
                return null;
            }

            HttpResponseMessage response;
            try
            {
                // A new client per hop because the handler, and its credentials, are built for
                // this exact URI.
                using var client = new HttpClient(handlerFor(uri))
                {
                    Timeout = TimeSpan.FromSeconds(20),
                };

                var request = new XDocument(
                    new XElement(RequestNs + "Autodiscover",
                        new XElement(RequestNs + "Request",
                            new XElement(RequestNs + "EMailAddress", address),
                            new XElement(RequestNs + "AcceptableResponseSchema", OutlookNs.NamespaceName))));

                using var content = new StringContent(
                    request.ToString(SaveOptions.DisableFormatting),
                    Encoding.UTF8,
                    "text/xml");

                response = await client.PostAsync(uri, content, ct);
            }
            catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            {
                return null;
            }

            using (response)
            {
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // ??= keeps the first host that refused, not the latest.
                    state.Refused ??= uri.Host;
                    return null;
                }

                // A redirect status without a Location header falls through, and
                // IsSuccessStatusCode is false for 3xx, so it returns null.
                if ((int)response.StatusCode is >= 301 and <= 303 or 307 or 308 &&
                    response.Headers.Location is { } location)
                {
                    uri = location.IsAbsoluteUri ? location : new Uri(uri, location);
                    continue;
                }

                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                XElement root;
                try
                {
                    root = XElement.Parse(await response.Content.ReadAsStringAsync(ct));
                }
                catch (XmlException)
                {
                    return null;
                }

                // Looks at the expected Response/Account path first, then at any Account anywhere
                // in the document.
                var account = root.Element(ResponseNs + "Response")?.Element(OutlookNs + "Account") ??
                    root.Descendants(OutlookNs + "Account").FirstOrDefault();
                if (account is null)
                {
                    return null;
                }

                // redirectAddr goes back to FindAsync, which restarts with the new address;
                // redirectUrl keeps looping here with the same address. An empty or unparsable
                // target falls through to protocol parsing.
                switch (account.Element(OutlookNs + "Action")?.Value.Trim())
                {
                    case "redirectAddr":
                        var redirectAddress = account.Element(OutlookNs + "RedirectAddr")?.Value.Trim();
                        if (!string.IsNullOrEmpty(redirectAddress))
                        {
                            return new Answer(null, redirectAddress);
                        }

                        break;

                    case "redirectUrl":
                        if (Uri.TryCreate(
                                account.Element(OutlookNs + "RedirectUrl")?.Value.Trim(),
                                UriKind.Absolute,
                                out var next))
                        {
                            uri = next;
                            continue;
                        }

                        break;
                }

                // Other actions, or a missing Action, are read for Protocol entries directly.
                var ews = EwsUrl(account);
                return ews is not null ? new Answer(ews, null) : null;
            }
        }

        // Reached only when MaxHops redirects were followed without an answer.
        return null;
    }

    /// <summary>
    /// Parses a protocol block, which clients check for type at random and the
    /// service promises in the order this reads it.
    /// </summary>
    private static Uri? EwsUrl(XElement account)
    {
        // Only entries whose EwsUrl is an absolute HTTPS URI are kept; a missing Type becomes ""
        // and so matches none of the preferred types.
        var protocols = account.Elements(OutlookNs + "Protocol")
            .Select(p => (Type: p.Element(OutlookNs + "Type")?.Value.Trim() ?? "",
                         Url: p.Element(OutlookNs + "EwsUrl")?.Value.Trim()))
            .Where(p => Uri.TryCreate(p.Url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps)
            .ToList();

        // For example, with EXCH and EXPR entries both present, the EXPR URL is returned; with
        // none of these types, the first kept entry is used.
        string[] order = ["EXPR", "EXCH", "WEB"];
        foreach (var type in order)
        {
            var pick = protocols.FirstOrDefault(p => p.Type == type).Url;
            if (pick is not null)
            {
                return new Uri(pick);
            }
        }

        // The ! holds because the filter above kept only entries whose Url parsed.
        return protocols.Count > 0 ? new Uri(protocols[0].Url!) : null;
    }

    /// <summary>
    /// The plain HTTP Autodiscover request, taken only for the HTTPS redirect
    /// it answers with, and only when that stays inside the domain.
    /// </summary>
    private static async Task<Uri?> HttpRedirectAsync(
        string domain,
        Func<Uri, HttpMessageHandler> handlerFor,
        CancellationToken ct)
    {
        // The default handler attaches no credentials here because the scheme is not HTTPS.
        var uri = new Uri("http://autodiscover." + domain + "/autodiscover/autodiscover.xml");
        try
        {
            using var http = new HttpClient(handlerFor(uri))
            {
                Timeout = TimeSpan.FromSeconds(10),
            };

            // Only the status and Location header are used, so the body is not read.
            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            if ((int)response.StatusCode is not (>= 301 and <= 303 or 307 or 308) ||
                response.Headers.Location is not { } location)
            {
                return null;
            }

            var target = location.IsAbsoluteUri ? location : new Uri(uri, location);
            // AskAsync repeats the HTTPS and domain check on this target before posting to it.
            return target.Scheme == Uri.UriSchemeHttps && InDomain(target.Host, domain) ? target : null;
        }
        catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    public static string? Domain(string address)
    {
        var at = address.LastIndexOf('@');
        var domain = at > 0
            ? address.Substring(at + 1).Trim().TrimEnd('.').ToLowerInvariant()
            : string.Empty;
        if (domain.Length <= 0 || !domain.Contains('.') || Uri.CheckHostName(domain) != UriHostNameType.Dns)
        {
            return null;
        }

        return domain;
    }

    /// <summary>
    /// Exact match or a subdomain: autodiscover.contoso.com matches contoso.com, while
    /// badcontoso.com does not, because of the leading ".".
    /// </summary>
    private static bool InDomain(string host, string domain) =>
        host.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
        host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);

    private static HttpMessageHandler DefaultHandler(Uri uri, string userName, string password)
    {
        // Automatic redirects are off so that AskAsync and HttpRedirectAsync see each 3xx and
        // check its target themselves.
        var handler = new SocketsHttpHandler { AllowAutoRedirect = false };
        // Credentials are added only for HTTPS and a non-empty password, and the cache is keyed to
        // this URI with three schemes.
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
    /// A mutable holder so that AskAsync can record a refusal that FindAsync reads after all hops.
    /// </summary>
    private sealed class Lookup
    {
        public string? Refused { get; set; }
    }

    /// <summary>
    /// AskAsync sets exactly one of the two fields, never both.
    /// </summary>
    private sealed record Answer(Uri? EwsUrl, string? RedirectAddress);
}
