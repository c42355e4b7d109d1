using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using IxvaRen;

namespace Contacts.Core.Accounts;

/// <summary>
/// A deliberately small CardDAV client. Contacts needs five things of a
/// server: find the address books, list what's in one (ETags), download
/// some of it, upload a card with concurrency control, and delete one. All
/// of it through an <see cref="IHttpAuthorization"/>, so the same client
/// serves Basic sign-in with a password and OAuth bearer tokens — and
/// anything else that speaks RFC 6352.
/// </summary>
public sealed class CardDavClient
{
    internal static readonly XNamespace Dav = "DAV:";
    internal static readonly XNamespace CardDav = "urn:ietf:params:xml:ns:carddav";
    internal static readonly XNamespace CalServer = "http://calendarserver.org/ns/";

    private static readonly HttpMethod Propfind = new("PROPFIND");
    private static readonly HttpMethod Report = new("REPORT");
    private static readonly HttpMethod Mkcol = new("MKCOL");
    private static readonly HttpMethod Proppatch = new("PROPPATCH");

    private readonly HttpClient _http;
    private readonly IHttpAuthorization _authorization;

    /// <summary>
    /// The Basic form: a server that only speaks RFC 6352 with a user name
    /// and password. Equivalent to constructing with a
    /// <see cref="BasicAuthorization"/>.
    /// </summary>
    public CardDavClient(HttpClient http, string userName, string password) :
        this(http, new BasicAuthorization(userName, password))
    {
    }

    /// <summary>
    /// The general form: any <see cref="IHttpAuthorization"/>.
    /// </summary>
    public CardDavClient(HttpClient http, IHttpAuthorization authorization)
    {
        _http = http;
        _authorization = authorization;
    }

    /// <summary>
    /// Creates an HttpClient that fits CardDAV traffic: no cookies, no
    /// implicit redirects (every hop has to be our decision), automatic
    /// decompression of compressed responses.
    /// </summary>
    public static HttpClient CreateHttpClient(string userAgent)
    {
        var http = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = System.Net.DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        });
        http.Timeout = TimeSpan.FromSeconds(100);
        http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        return http;
    }

    /// <summary>
    /// Where the user's address books live. Tries the address as given and
    /// "/.well-known/carddav" in turn — the well-known path first for a bare
    /// host, last otherwise.
    /// </summary>
    public async Task<Uri> DiscoverHomeAsync(Uri start, CancellationToken ct)
    {
        var candidates = new List<Uri> { start };
        var path = start.AbsolutePath;
        // Uri normally gives "/" for a bare host; the empty-string check covers the other case.
        if (path == "/" || path == "")
        {
            // A bare host: try well-known first.
            candidates.Insert(0, new Uri(start, "/.well-known/carddav"));
        }
        else
        {
            candidates.Add(new Uri(start, "/.well-known/carddav"));
        }

        AppException? last = null;
        // Candidates are tried in order and the first home found wins; only the last non-auth
        // error is kept for the final throw.
        foreach (var candidate in candidates)
        {
            try
            {
                var props = Props(Dav + "current-user-principal", CardDav + "addressbook-home-set", Dav + "resourcetype");
                var (doc, at) = await PropfindAsync(candidate, depth: 0, props, ct);

                foreach (var response in Responses(doc))
                {
                    var found = OkProps(response);
                    var home = Href(found.Element(CardDav + "addressbook-home-set"));
                    if (home is not null)
                    {
                        return Resolve(at, home);
                    }

                    if (IsAddressBook(found))
                    {
                        // The server pointed us at an address book itself —
                        // its home is the parent collection.
                        return new Uri(Resolve(at, HrefOf(response) ?? at.AbsolutePath), "..");
                    }

                    var principal = Href(found.Element(Dav + "current-user-principal"));
                    if (principal is not null)
                    {
                        // current-user-principal is a URL of its own — ask it.
                        var principalUrl = Resolve(at, principal);
                        var query = Props(CardDav + "addressbook-home-set");
                        var (principalDoc, principalAt) = await PropfindAsync(principalUrl, depth: 0, query, ct);
                        var homeHref = Responses(principalDoc)
                            .Select(r => OkProps(r).Element(CardDav + "addressbook-home-set"))
                            .Select(Href)
                            .FirstOrDefault(h => h is not null);
                        if (homeHref is not null)
                        {
                            return Resolve(principalAt, homeHref);
                        }
                    }
                }
            }
            catch (AppException ex) when (!ex.IsAuthentication)
            {
                last = ex; // Try the next candidate; an auth failure won't get better at another URL.
            }
        }

        // Reached with last null only when every candidate answered but none named a home, a
        // principal or an address book.
        throw last ?? new AppException($"Contacts couldn't find any address books at {start.Host}. Check the server address.");
    }

    public async Task<List<RemoteAddressBook>> ListAddressBooksAsync(Uri home, CancellationToken ct)
    {
        var props = Props(
            Dav + "resourcetype",
            Dav + "displayname",
            CalServer + "getctag",
            Dav + "sync-token",
            Dav + "current-user-privilege-set");
        var (doc, at) = await PropfindAsync(home, depth: 1, props, ct);

        var books = new List<RemoteAddressBook>();
        foreach (var response in Responses(doc))
        {
            var found = OkProps(response);
            if (!IsAddressBook(found))
            {
                continue;
            }

            var href = HrefOf(response);
            if (href is null)
            {
                continue;
            }

            var privileges = found.Element(Dav + "current-user-privilege-set");
            // With no privilege set reported the book is treated as writable; with one, any of
            // write, write-content, all or bind makes it writable.
            var readOnly = privileges is not null && !privileges.Descendants().Any(e =>
                e.Name == Dav + "write" || e.Name == Dav + "write-content" || e.Name == Dav + "all" || e.Name == Dav + "bind");

            var name = ((string?)found.Element(Dav + "displayname"))?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                // Falls back to the last path segment, unescaped: ".../books/My%20Friends/" gives
                // "My Friends".
                name = Uri.UnescapeDataString(href.TrimEnd('/').Split('/').Last());
            }

            // getctag is preferred over sync-token as the change marker; both may be absent,
            // leaving null.
            var token = (string?)found.Element(CalServer + "getctag") ?? (string?)found.Element(Dav + "sync-token");
            books.Add(new RemoteAddressBook(Resolve(at, href).AbsoluteUri, name, token, readOnly));
        }

        return books;
    }

    /// <summary>
    /// Every card in an address book as href → ETag, without the card data —
    /// the cheap side of a sync (kilobytes instead of megabytes).
    /// </summary>
    public async Task<Dictionary<string, string?>> ListCardETagsAsync(Uri book, CancellationToken ct)
    {
        var props = Props(Dav + "getetag", Dav + "resourcetype", Dav + "getcontenttype");
        var (doc, at) = await XmlRequestAsync(Propfind, book, depth: 1, props, "list contacts", ct);

        var cards = new Dictionary<string, string?>();
        foreach (var response in Responses(doc))
        {
            var href = HrefOf(response);
            // A trailing slash marks a collection, including the book itself in a Depth 1 listing.
            if (href is null || href.EndsWith('/'))
            {
                continue;
            }

            var found = OkProps(response);
            if (found.Element(Dav + "resourcetype")?.Element(Dav + "collection") is not null)
            {
                continue;
            }

            // A non-card (say, an attachment) isn't ours to manage.
            var type = (string?)found.Element(Dav + "getcontenttype");
            // An empty or missing content type is kept as a card; only a stated type naming
            // neither vcard nor directory is skipped.
            if (type is { Length: > 0 } && !type.Contains("vcard", StringComparison.OrdinalIgnoreCase) &&
                !type.Contains("directory", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var uri = Resolve(at, href).AbsoluteUri;
            // The book itself can come back without a trailing slash, so it is compared with
            // slashes trimmed from both sides.
            if (uri.TrimEnd('/') == book.AbsoluteUri.TrimEnd('/'))
            {
                continue;
            }

            // A card without a reported ETag is still listed, with null.
            cards[uri] = (string?)found.Element(Dav + "getetag");
        }

        return cards;
    }

    public async Task<List<(string Uri, string? ETag, string VCard)>> GetCardsAsync(Uri book, IReadOnlyList<string> hrefs, CancellationToken ct)
    {
        var result = new List<(string, string?, string)>();
        foreach (var chunk in hrefs.Chunk(100)) // A big multiget can trip up some servers; 100 is comfortably within limits everywhere.
        {
            var body = new XDocument(
                new XElement(CardDav + "addressbook-multiget",
                    new XAttribute(XNamespace.Xmlns + "D", Dav),
                    new XAttribute(XNamespace.Xmlns + "C", CardDav),
                    new XElement(Dav + "prop", new XElement(Dav + "getetag"), new XElement(CardDav + "address-data")),
                    chunk.Select(h => new XElement(Dav + "href", new Uri(h).AbsolutePath))));

            var (doc, at) = await XmlRequestAsync(Report, book, depth: 1, body, "download contacts", ct);
            foreach (var response in Responses(doc))
            {
                var found = OkProps(response);
                var href = HrefOf(response);
                var data = (string?)found.Element(CardDav + "address-data");
                // Cards the server couldn't return (no address-data or empty) are left out, so the
                // result can be shorter than hrefs.
                if (href is not null && data is { Length: > 0 })
                {
                    result.Add((Resolve(at, href).AbsoluteUri, (string?)found.Element(Dav + "getetag"), data));
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Writes one card. <paramref name="isNew"/> true creates
    /// (If-None-Match: *, so a name clash overwrites nothing); otherwise the
    /// write is conditional on the ETag the card was last seen with
    /// (If-Match), and the server's refusal surfaces through
    /// FriendlyErrors.ForStatus. Returns the card's address and its new
    /// ETag, read back from the server when the response carries no strong
    /// one.
    /// </summary>
    public async Task<(Uri Location, string? ETag)> PutAsync(Uri resource, string vcf, string? etag, bool isNew, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Put, resource, depth: null,
            () => new StringContent(vcf, new UTF8Encoding(false), "text/vcard"),
            req =>
            {
                // For a new card the etag argument is ignored; for an existing card with a null
                // etag the write is unconditional.
                if (isNew)
                {
                    req.Headers.TryAddWithoutValidation("If-None-Match", "*");
                }
                else if (etag is not null)
                {
                    req.Headers.TryAddWithoutValidation("If-Match", etag);
                }
            }, ct);

        if (!response.IsSuccessStatusCode)
        {
            throw FriendlyErrors.ForStatus(response.StatusCode, resource.Host, "save the contact");
        }

        // A Location header means the server stored the card elsewhere; a relative one is resolved
        // against the address written to, and like an href it has to stay on the same site.
        var location = response.Headers.Location is { } loc ? Resolve(resource, loc.OriginalString) : resource;
        var newETag = response.Headers.ETag;
        // The returned ETag is trusted only when strong and belonging to the same URL; a moved
        // card's ETag describes the new address.
        if (newETag is { IsWeak: false } && location == resource)
        {
            return (location, newETag.ToString());
        }

        // Some servers omit the ETag on a 201/204, and a weak one can't be
        // handed back as If-Match later. Just read it.
        return (location, await GetETagAsync(location, ct));
    }

    public async Task DeleteAsync(Uri resource, string? etag, CancellationToken ct)
    {
        // Without an etag the delete is unconditional and may remove another device's newer edit.
        using var response = await SendAsync(HttpMethod.Delete, resource, depth: null, content: null,
            req =>
            {
                if (etag is not null)
                {
                    req.Headers.TryAddWithoutValidation("If-Match", etag);
                }
            }, ct);

        // Gone already counts as deleted from when we decided to delete.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return;
        }

        if (!response.IsSuccessStatusCode)
        {
            throw FriendlyErrors.ForStatus(response.StatusCode, resource.Host, "delete it");
        }
    }

    public async Task<string?> GetETagAsync(Uri resource, CancellationToken ct)
    {
        var (doc, _) = await PropfindAsync(resource, depth: 0, Props(Dav + "getetag"), ct);
        // Null when the server reports no ETag for the resource.
        return Responses(doc).Select(r => (string?)OkProps(r).Element(Dav + "getetag")).FirstOrDefault(e => e is not null);
    }

    /// <summary>
    /// A card's ETag and content. Null when the card is gone (404): another
    /// device deleted it since the list was read.
    /// </summary>
    public async Task<(string? ETag, string VCard)?> GetCardAsync(Uri resource, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, resource, depth: null, content: null, configure: null, ct);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        if (!response.IsSuccessStatusCode)
        {
            throw FriendlyErrors.ForStatus(response.StatusCode, resource.Host, "download the contact");
        }

        var vcf = await response.Content.ReadAsStringAsync(ct);
        // The ETag can be null if the server sends none.
        return (response.Headers.ETag?.ToString(), vcf);
    }

    public async Task<Uri> CreateAddressBookAsync(Uri home, string name, CancellationToken ct)
    {
        // A random 32-character hex slug keeps the new collection's path from clashing with an
        // existing one.
        var slug = Guid.NewGuid().ToString("N").ToUpperInvariant();
        // Without the trailing slash, a relative Uri would replace the home's last segment instead
        // of appending to it.
        var target = new Uri(home.AbsoluteUri.EndsWith('/') ? home : new Uri(home.AbsoluteUri + "/"), slug + "/");

        var body = new XDocument(
            new XElement(Dav + "mkcol",
                new XAttribute(XNamespace.Xmlns + "D", Dav),
                new XAttribute(XNamespace.Xmlns + "C", CardDav),
                new XElement(Dav + "set",
                    new XElement(Dav + "prop",
                        new XElement(Dav + "resourcetype", new XElement(Dav + "collection"), new XElement(CardDav + "addressbook")),
                        new XElement(Dav + "displayname", name)))));

        using var response = await SendAsync(Mkcol, target, depth: null, () => XmlContent(body), configure: null, ct);
        if (!response.IsSuccessStatusCode)
        {
            throw FriendlyErrors.ForStatus(response.StatusCode, home.Host, "make an address book");
        }

        return response.Headers.Location is { } loc ? Resolve(target, loc.OriginalString) : target;
    }

    public async Task RenameCollectionAsync(Uri collection, string name, CancellationToken ct)
    {
        var body = new XDocument(
            new XElement(Dav + "propertyupdate",
                new XAttribute(XNamespace.Xmlns + "D", Dav),
                new XElement(Dav + "set",
                    new XElement(Dav + "prop", new XElement(Dav + "displayname", name)))));

        var (doc, _) = await XmlRequestAsync(Proppatch, collection, depth: 0, body, "rename the address book", ct);

        // Per-property failures ride along in a 207 rather than failing the whole request.
        var status = doc.Descendants(Dav + "propstat")
            .Select(p => (string?)p.Element(Dav + "status"))
            .FirstOrDefault(s => s is not null);
        // Only the first propstat's status is checked; with none reported the rename is taken as
        // done.
        if (status is not null && !status.Contains(" 200", StringComparison.Ordinal))
        {
            // Strips the protocol prefix so the message shows just the code and reason, e.g. "403
            // Forbidden".
            throw new AppException($"{collection.Host} didn't rename the address book ({status.Replace("HTTP/1.1 ", "")}).");
        }
    }

    public async Task DeleteCollectionAsync(Uri collection, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Delete, collection, depth: null, content: null, configure: null, ct);
        // A missing collection already counts as deleted.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return;
        }

        if (!response.IsSuccessStatusCode)
        {
            throw FriendlyErrors.ForStatus(response.StatusCode, collection.Host, "delete the address book");
        }
    }

    // ---------------------------------------------------------------------

    private static XDocument Props(params XName[] names) =>
        new(new XElement(Dav + "propfind",
            new XAttribute(XNamespace.Xmlns + "D", Dav),
            new XAttribute(XNamespace.Xmlns + "C", CardDav),
            new XAttribute(XNamespace.Xmlns + "CS", CalServer),
            new XElement(Dav + "prop", names.Select(n => new XElement(n)))));

    private Task<(XDocument Doc, Uri At)> PropfindAsync(Uri uri, int depth, XDocument body, CancellationToken ct) =>
        XmlRequestAsync(Propfind, uri, depth, body, "list address books", ct);

    /// <summary>
    /// PROPFIND/REPORT/PROPPATCH: a 207 with a multistatus body. Returns the
    /// parsed body and the URL the answer actually came from (after
    /// redirects), which is what relative hrefs in it are relative to.
    /// </summary>
    private async Task<(XDocument Doc, Uri At)> XmlRequestAsync(HttpMethod method, Uri uri, int depth, XDocument body, string what, CancellationToken ct)
    {
        using var response = await SendAsync(method, uri, depth, () => XmlContent(body), configure: null, ct);
        // Any 2xx is accepted as well as 207, since a plain 200 may still carry a parseable body.
        if (response.StatusCode != HttpStatusCode.MultiStatus && !response.IsSuccessStatusCode)
        {
            throw FriendlyErrors.ForStatus(response.StatusCode, uri.Host, what);
        }

        var text = await response.Content.ReadAsStringAsync(ct);
        // RequestMessage is the last request sent, so after redirects this is the final URL, and
        // relative hrefs in the body must resolve against it.
        var at = response.RequestMessage?.RequestUri ?? uri;
        try
        {
            return (XDocument.Parse(text), at);
        }
        catch (XmlException ex)
        {
            throw FriendlyErrors.From(ex, uri.Host);
        }
    }

    private static StringContent XmlContent(XDocument body) =>
        new(body.Declaration + body.ToString(SaveOptions.DisableFormatting), new UTF8Encoding(false), "application/xml");

    /// <summary>
    /// One request, with auth, redirect handling (preserving the method —
    /// HttpClient won't do that, and CardDAV servers do redirect: well-known
    /// lookups, moved home sets) and the 401-rejected → ask again exchange —
    /// but only once; after that it's the rejection message the
    /// authorization supplied.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, Uri uri, int? depth, Func<HttpContent>? content, Action<HttpRequestMessage>? configure, CancellationToken ct)
    {
        var current = uri;
        var retried = false;
        var resent = false;
        for (var hop = 0; ; hop++)
        {
            using var request = new HttpRequestMessage(method, current);
            // The header is fetched on every pass of the loop, so a retry after Reject() carries
            // the new token and each redirect hop carries one too.
            request.Headers.TryAddWithoutValidation("Authorization", await _authorization.HeaderAsync(ct));
            if (depth is { } d)
            {
                request.Headers.TryAddWithoutValidation("Depth", d.ToString(CultureInfo.InvariantCulture));
            }

            // Content comes from a factory because a sent HttpContent is disposed with its
            // request; every hop and retry needs a fresh body.
            request.Content = content?.Invoke();
            configure?.Invoke(request);

            HttpResponseMessage response;
            try
            {
                response = await _http.SendAsync(request, ct);
            }
            catch (HttpRequestException ex) when (ex.HttpRequestError == HttpRequestError.ResponseEnded && !resent)
            {
                // A server that answers HTTP/1.0 (radicale) closes each connection after its answer,
                // and a pooled one can close just as it is reused. HttpClient only resends bodiless
                // requests itself, so a request with a body goes once more on a new connection.
                resent = true;
                hop--;
                continue;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                throw FriendlyErrors.From(ex, current.Host);
            }

            // Only an authorization with a RejectedMessage takes part in the retry; for one
            // without it (Basic) the 401 goes back to the caller, who turns it into an error
            // through FriendlyErrors.
            if (response.StatusCode == HttpStatusCode.Unauthorized && _authorization.RejectedMessage is { } rejected)
            {
                response.Dispose();
                // Reject() runs at most once per request, and only when it returns true does a
                // second attempt follow, with a freshly fetched header.
                if (!retried && _authorization.Reject())
                {
                    retried = true;
                    hop--; // The rejection isn't a hop of this request — the retry must not be penalized for it.
                    continue;
                }

                throw new AppException(rejected) { IsAuthentication = true };
            }

            if (response.StatusCode is HttpStatusCode.Moved or HttpStatusCode.Redirect or HttpStatusCode.SeeOther or HttpStatusCode.TemporaryRedirect or HttpStatusCode.PermanentRedirect
                && response.Headers.Location is { } location && hop < 5)
            {
                var next = location.IsAbsoluteUri ? location : new Uri(current, location);
                response.Dispose();

                // A redirect to another site, or from https down to http, would hand the credentials to someone else; refuse it and say where it pointed.
                if (!SameSite(uri, next) || uri.Scheme == "https" && next.Scheme != "https")
                {
                    throw new AppException($"{uri.Host} sent Contacts to another server ({next.Host}). Enter that address instead.");
                }

                current = next;
                continue;
            }

            return response;
        }
    }

    /// <summary>
    /// The last two labels — crude, but enough to tell a sibling host of the
    /// same site from somebody else's server without shipping a public-suffix
    /// list: both sides have to agree on it.
    /// </summary>
    internal static bool SameSite(Uri a, Uri b)
    {
        static string Site(string host)
        {
            var labels = host.Split('.');
            return labels.Length > 2 ? string.Join('.', labels[^2..]) : host;
        }

        // Compares hosts only, not scheme or port, so callers check the https-to-http step
        // themselves.
        return string.Equals(Site(a.Host), Site(b.Host), StringComparison.OrdinalIgnoreCase);
    }

    internal static IEnumerable<XElement> Responses(XDocument doc) =>
        doc.Root?.Elements(Dav + "response") ?? Array.Empty<XElement>();

    internal static string? HrefOf(XElement response) => ((string?)response.Element(Dav + "href"))?.Trim();

    /// <summary>
    /// The response's properties that came back with a 2xx status — a 207
    /// answer also reports the properties the server owed but couldn't have
    /// (a 404 propstat), and those are not values.
    /// </summary>
    internal static XElement OkProps(XElement response)
    {
        var props = new XElement(Dav + "prop");
        foreach (var propstat in response.Elements(Dav + "propstat"))
        {
            // A propstat without a status is taken as a success.
            var status = (string?)propstat.Element(Dav + "status") ?? "HTTP/1.1 200 OK";
            // Matches " 2" anywhere in the status line, so "HTTP/1.1 200 OK" and "HTTP/1.1 207"
            // pass while "HTTP/1.1 404 Not Found" does not.
            if (!status.Contains(" 2", StringComparison.Ordinal))
            {
                continue;
            }

            var p = propstat.Element(Dav + "prop");
            if (p is not null)
            {
                // Properties from several successful propstats are merged into one element, so
                // callers look them up in a single place.
                props.Add(p.Elements());
            }
        }

        return props;
    }

    private static string? Href(XElement? container) => ((string?)container?.Element(Dav + "href"))?.Trim();

    private static bool IsAddressBook(XElement props) => props.Element(Dav + "resourcetype")?.Element(CardDav + "addressbook") is not null;

    /// <summary>
    /// A server may hand back an absolute URL — possibly on a sibling host of
    /// the same site — or a path. An absolute http(s) href is taken as it
    /// stands; anything else is resolved against the URL the answer came
    /// from. Either way the result has to stay on the same site, and on https
    /// when the answer came over https, just as a redirect has to.
    /// </summary>
    internal static Uri Resolve(Uri at, string href)
    {
        // Only http and https schemes count as absolute; any other href (for example one the
        // parser reads as a scheme) falls through to be resolved relative to at.
        var resolved = Uri.TryCreate(href, UriKind.Absolute, out var absolute) && absolute.Scheme.StartsWith("http")
            ? absolute
            : new Uri(at, href); // Relative, or root-relative.

        // Same rule as a redirect: an href pointing off-site or down from https is refused, so
        // credentials never follow it.
        if (!SameSite(at, resolved) || at.Scheme == "https" && resolved.Scheme != "https")
        {
            throw new AppException($"{at.Host} sent Contacts to another server ({resolved.Host}). Enter that address instead.");
        }

        return resolved;
    }
}
