namespace Contacts.Core.Accounts;

/// <summary>An account synced over CardDAV (<see cref="AccountKind.CardDav"/> or <see cref="AccountKind.OAuthGoogle"/>).</summary>
public sealed class CardDavAccount : IContactAccount
{
    private CardDavClient client;

    public CardDavAccount(AccountSettings settings, CardDavClient client)
    {
        this.client = client;
        Settings = settings;
    }

    public AccountSettings Settings { get; }
    private bool IsGoogle => Settings.Kind == AccountKind.OAuthGoogle;

    // Google keeps labels, not CardDAV groups, so it doesn't offer groups.
    public bool SupportsGroups => !IsGoogle;
    /// <summary>
    /// Also treats an account as iCloud when its saved home is on an icloud.com host, even if the
    /// provider wasn't recorded.
    /// </summary>
    private bool IsICloud => Settings.Provider == CardDavProvider.ICloud.Id
        || (Uri.TryCreate(Settings.HomeUrl ?? "", UriKind.Absolute, out var url) && url.Host.EndsWith("icloud.com", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Photos come inside the vCard, so GetPhotoAsync has nothing extra to fetch.
    /// </summary>
    public bool FetchesPhotosSeparately => false;

    /// <summary>A development build may point Google's CardDAV address elsewhere (CONTACTS_GOOGLE_CARDDAV_URL).</summary>
    public static string GoogleServerUrl(string email) =>
        (IxvaRen.AppMode.Setting(ContactsApp.Identity, typeof(CardDavAccount).Assembly, "GoogleCarddavUrl") ?? "https://www.googleapis.com/carddav/v1/principals/")
        + Uri.EscapeDataString(email.Trim()) + "/";

    private Uri ServerUri => NormalizeServer(Settings.ServerUrl);

    /// <summary>Turns what the user typed (a bare hostname is fine) into an absolute URL.</summary>
    public static Uri NormalizeServer(string text)
    {
        var s = text.Trim();
        if (!s.Contains("://", StringComparison.Ordinal))
            s = "https://" + s;
        if (Uri.TryCreate(s, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http")
            return uri;
        throw new IxvaRen.AppException("Enter the server's address, such as carddav.example.com.");
    }

    public async Task<Uri> HomeAsync(CancellationToken ct)
    {
        // A saved home skips discovery; clearing HomeUrl forces discovery again.
        if (!string.IsNullOrEmpty(Settings.HomeUrl) && Uri.TryCreate(Settings.HomeUrl, UriKind.Absolute, out var cached))
            return cached;
        var home = await client.DiscoverHomeAsync(ServerUri, ct);
        Settings.HomeUrl = home.AbsoluteUri;
        return home;
    }

    public async Task<IReadOnlyList<RemoteAddressBook>> VerifyAsync(CancellationToken ct)
    {
        // Verifying means signing in again, so don't trust a saved home.
        Settings.HomeUrl = null;
        var home = await HomeAsync(ct);
        return await client.ListAddressBooksAsync(home, ct);
    }

    public async Task SyncAsync(AccountData data, CancellationToken ct)
    {
        Uri home;
        IReadOnlyList<RemoteAddressBook> remote;
        // The assignment to home happens inside the call, so it still runs if listing throws.
        try { remote = await client.ListAddressBooksAsync(home = await HomeAsync(ct), ct); }
        catch (IxvaRen.AppException e) when (!e.IsAuthentication
                                              && Settings.HomeUrl != null)
        {
            // A saved home can be stale (a renamed provider, say); rediscover once before giving up.
            Settings.HomeUrl = null;
            remote = await client.ListAddressBooksAsync(home = await HomeAsync(ct), ct);
        }

        var byId = data.Books.ToDictionary(b => b.Id, StringComparer.Ordinal);
        var next = new List<AddressBookInfo>();
        var index = 0;

        // Books that look like the default come first (true sorts before false), then the rest by
        // name. The first book in this order becomes the default.
        foreach (var r in remote.OrderByDescending(r => LooksDefault(r)).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var book = byId.TryGetValue(r.Href, out var existing) ? existing : new AddressBookInfo { Id = r.Href };
            book.Name = r.Name;
            book.ReadOnly = r.ReadOnly;
            book.IsDefault = index == 0;
            book.Order = index++;
            // If either side has no CTag, there is no way to tell whether the book changed, so its
            // cards are checked on every sync.
            if (book.CTag == null || r.CTag == null || book.CTag != r.CTag)
            {
                await SyncCardsAsync(book, ct);
                book.CTag = r.CTag;
            }
            next.Add(book);
        }

        // Books the server no longer lists are dropped along with their cards.
        data.Books = next;
        data.LastSyncUtc = DateTime.UtcNow;
    }

    private static bool LooksDefault(RemoteAddressBook r)
    {
        var last = r.Href.TrimEnd('/').Split('/').Last().ToLowerInvariant();
        return last is "card" or "default" or "contacts" or "addressbook" or "personal"
            || r.Name.Equals("Contacts", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Keyed by href, comparing case-sensitively: servers treat <c>/Contacts/A.VCF</c>
    /// and <c>/contacts/a.vcf</c> as different cards even though an absolute URL lowercases the
    /// host, so a case-insensitive key would silently merge two live cards and lose one.</summary>
    private async Task SyncCardsAsync(AddressBookInfo book, CancellationToken ct)
    {
        var href = new Uri(book.Id);
        var remote = await client.ListCardETagsAsync(href, ct);
        // ToDictionary throws if two cached cards reduce to the same key.
        var cached = book.Cards.ToDictionary(r => Key(r.Href), StringComparer.Ordinal);

        // Download only what's new or changed; the rest is reused.
        var toFetch = remote.Where(e => !cached.TryGetValue(Key(e.Key), out var c) || c.ETag != e.Value || e.Value == null).Select(e => e.Key).ToList();
        var fetched = toFetch.Count == 0
            ? new List<(string Uri, string? ETag, string VCard)>()
            : await client.GetCardsAsync(href, toFetch, ct);

        var cards = new List<StoredCard>();
        var freshByKey = fetched.ToDictionary(f => Key(f.Uri), StringComparer.Ordinal);
        // The loop goes over the server's list, so cards deleted on the server drop out. A listed
        // card that is neither fetched nor cached is also dropped.
        foreach (var (cardHref, etag) in remote)
        {
            if (freshByKey.TryGetValue(Key(cardHref), out var f))
                cards.Add(new StoredCard { Href = cardHref, ETag = f.ETag ?? etag, Vcf = f.VCard });
            else if (cached.TryGetValue(Key(cardHref), out var old))
                cards.Add(old);
        }
        book.Cards = cards;
    }

    private static string Key(string href) =>
        Uri.UnescapeDataString(Uri.TryCreate(href, UriKind.Absolute, out var u) ? u.AbsolutePath : href);

    public string NewHref(AddressBookInfo book, string uid)
    {
        var safe = new string(uid.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_').ToArray());
        // A UID with fewer than 8 usable characters is replaced by a random 32-character uppercase
        // hex name.
        if (safe.Length < 8)
            safe = Guid.NewGuid().ToString("N").ToUpperInvariant();
        // Without a trailing slash, relative resolution would replace the last segment. For
        // example, ".../abc" plus "x.vcf" gives ".../x.vcf" instead of ".../abc/x.vcf".
        var dir = new Uri(book.Id.EndsWith('/') ? book.Id : book.Id + "/");
        return new Uri(dir, safe + ".vcf").AbsoluteUri;
    }

    public string? CheckCanSave(ContactData contact)
    {
        if (!IsGoogle || !contact.IsGroup)
            return null;
        return "Google Contacts doesn't keep groups made here. Use labels at contacts.google.com.";
    }

    public async Task<SavedCard> PutAsync(AddressBookInfo book, string href, string vcf, string? etag, bool isNew, CancellationToken ct)
    {
        // A CTag can come back to a value already held (radicale's is a hash of the book's
        // content), so after a write of its own the next sync lists the book rather than trust it.
        book.CTag = null;
        var (where, token) = await client.PutAsync(new Uri(href), vcf, etag, isNew, ct);
        if (IsGoogle)
        {
            // Re-read the card as Google stored it.
            if (await client.GetCardAsync(where, ct) is { } fresh)
            {
                var (freshTag, freshVcf) = fresh;
                // If Google's copy carries no ETag, the token from the PUT is kept.
                return new SavedCard(where.AbsoluteUri, freshTag ?? token, freshVcf);
            }
        }
        // A server that doesn't echo a new tag causes one redundant re-download on the next sync.
        return new SavedCard(where.AbsoluteUri, token, null);
    }

    public Task DeleteAsync(AddressBookInfo book, string href, string? etag, CancellationToken ct)
    {
        // As in PutAsync.
        book.CTag = null;
        return client.DeleteAsync(new Uri(href), etag, ct);
    }

    public Task<ContactPhoto?> GetPhotoAsync(AddressBookInfo book, string href, CancellationToken ct) =>
        Task.FromResult<ContactPhoto?>(null);

    public string? CheckCanCreateBooks() => IsGoogle
        ? BookRules.OneBook("Google")
        : IsICloud
        ? BookRules.OneBook("iCloud")
        : null;

    public string? CheckCanChangeBook(AddressBookInfo book, bool delete)
    {
        // Providers limited to one book also block renaming and deleting it.
        var stop = CheckCanCreateBooks();
        if (stop != null)
            return stop;
        if (book.ReadOnly)
            return BookRules.ReadOnly;
        return delete && book.IsDefault
            ? BookRules.MainBook
            : null;
    }

    public async Task<AddressBookInfo> CreateBookAsync(string name, CancellationToken ct)
    {
        var url = await client.CreateAddressBookAsync(await HomeAsync(ct), name, ct);
        return new AddressBookInfo { Id = url.AbsoluteUri, Name = name };
    }

    public Task RenameBookAsync(AddressBookInfo book, string name, CancellationToken ct) =>
        client.RenameCollectionAsync(new Uri(book.Id), name, ct);

    public Task DeleteBookAsync(AddressBookInfo book, CancellationToken ct) =>
        client.DeleteCollectionAsync(new Uri(book.Id), ct);
}

/// <summary>One addressbook collection, as the server describes it.</summary>
/// <param name="CTag">A version tag that changes whenever the collection does; null when the server doesn't keep one.</param>
public sealed record RemoteAddressBook(string Href, string Name, string? CTag, bool ReadOnly);
