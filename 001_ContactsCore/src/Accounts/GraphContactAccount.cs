/*
 * Syncs and edits a Microsoft 365 account's contacts through Microsoft Graph, translating between
 * Graph's contact JSON and the vCard text the rest of the app stores. SyncAsync lists the folders,
 * then pages through each folder's contacts and reuses any cached card whose changeKey hasn't
 * changed. PutAsync parses the vCard, refuses anything CheckCanSave rejects, then creates the
 * contact or patches only what changed. It sends or removes the picture separately and reads the
 * contact back to return its stored form. Every request goes through SendAsync, which adds a fresh
 * bearer token, retries throttled replies and turns failures into AppException messages.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Contacts.Core.VCard;
using IxvaRen;

namespace Contacts.Core.Accounts;

/// <summary>
/// Microsoft 365 contacts through Microsoft Graph. Graph keeps contacts in folders;
/// the default book is the account's root Contacts folder, and each extra
/// address book is a contact folder or a child folder of one.
///
/// Microsoft 365 doesn't store groups, anniversaries, free-form labels or social
/// accounts for contacts.
/// </summary>
public sealed class GraphContactAccount : IContactAccount
{
    /// <summary>
    /// Passed to FriendlyErrors.From when a request fails before any reply arrives.
    /// </summary>
    public const string Service = "Microsoft 365";

    /// <summary>The account's own Contacts folder — which Graph calls "contacts" with no folder.</summary>
    public const string DefaultBookId = "default";
    /// <summary>Graph's address; a development build may point it elsewhere (CONTACTS_GRAPH_ROOT).</summary>
    private readonly string Root = AppMode.Setting(ContactsApp.Identity, typeof(GraphContactAccount).Assembly, "GraphRoot") ?? "https://graph.microsoft.com/v1.0/";

    /// <summary>
    /// The same $select list serves sync and the read-back after a save, so FromGraph sees the same
    /// properties either way. A property left off here reaches FromGraph as missing and maps to
    /// blank.
    /// </summary>
    private const string Fields =
        "id,changeKey,displayName,givenName,middleName,surname,title,generation,nickName,yomiGivenName,yomiSurname," +
        "companyName,department,jobTitle,emailAddresses,mobilePhone,homePhones,businessPhones,homeAddress,businessAddress,otherAddress," +
        "businessHomePage,birthday,personalNotes,spouseName,children,imAddresses";

    /// <summary>
    /// Called before every attempt, retries included, so each attempt carries whatever token the
    /// delegate returns at that moment.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> token;
    /// <summary>
    /// Requests are built with full URLs: Root plus a relative path, or an absolute link used as it
    /// is.
    /// </summary>
    private readonly HttpClient http;

    /// <summary>
    /// Only stores its arguments; no request is made until a method is called.
    /// </summary>
    public GraphContactAccount(AccountSettings settings, Func<CancellationToken, Task<string>> token, HttpClient http)
    {
        this.token = token;
        this.http = http;
        Settings = settings;
    }

    public AccountSettings Settings { get; }
    /// <summary>
    /// Matches CheckCanSave, which refuses any group.
    /// </summary>
    public bool SupportsGroups => false;
    /// <summary>
    /// Fields has no photo property, so sync never reads pictures; GetPhotoAsync fetches them one
    /// contact at a time.
    /// </summary>
    public bool FetchesPhotosSeparately => true;

    /// <summary>
    /// The default book comes first. Each top-level folder follows, then that folder's direct child
    /// folders, so the result goes one level deep. Folders without an id are skipped, and a missing
    /// name becomes "Contacts". For example, a top folder A with a child B gives [default, A, B].
    /// </summary>
    private async Task<List<GraphFolder>> ListFoldersAsync(CancellationToken ct)
    {
        var result = new List<GraphFolder> { new(DefaultBookId, "Contacts") };
        foreach (var folder in await ListPagedAsync("me/contactFolders?$top=100&$select=id,displayName", ct))
        {
            var id = Str(folder, "id");
            if (id is not { Length: > 0 }) continue;
            result.Add(new GraphFolder(id, Str(folder, "displayName") ?? "Contacts"));

            foreach (var child in await ListPagedAsync("me/contactFolders/" + Esc(id) + "/childFolders?$top=100&$select=id,displayName", ct))
            {
                var childId = Str(child, "id");
                if (childId is { Length: > 0 })
                    result.Add(new GraphFolder(childId, Str(child, "displayName") ?? "Contacts"));
            }
        }
        // DistinctBy keeps the first entry for each id, so a folder listed twice keeps its earlier
        // position.
        return result.DistinctBy(f => f.Id).ToList();
    }

    /// <summary>
    /// The count is at least 1, because ListFoldersAsync always adds the default book; request
    /// failures propagate as AppException.
    /// </summary>
    public async Task<int> VerifyAsync(CancellationToken ct)
    {
        // Reading the contact folders is the cheapest call that proves both the
        // sign-in and permission to the account's Contacts.
        return (await ListFoldersAsync(ct)).Count;
    }

    /// <summary>
    /// Existing AddressBookInfo objects are reused by id, so their cached cards can drive change
    /// detection. A book whose folder is gone is dropped, because data.Books is replaced by the new
    /// list. If a request fails partway, data.Books and LastSyncUtc are not replaced, but books
    /// already processed have had their fields and cards updated in place.
    /// </summary>
    public async Task SyncAsync(AccountData data, CancellationToken ct)
    {
        var folders = await ListFoldersAsync(ct);
        var byId = new Dictionary<string, AddressBookInfo>(StringComparer.Ordinal);
        // TryAdd keeps the first book when two share an id.
        foreach (var book in data.Books) byId.TryAdd(book.Id, book);

        var next = new List<AddressBookInfo>();
        var order = 0;
        foreach (var folder in folders)
        {
            if (!byId.TryGetValue(folder.Id, out var book)) book = new AddressBookInfo { Id = folder.Id };
            book.Name = folder.Name;
            book.IsDefault = folder.Id == DefaultBookId;
            book.ReadOnly = false; // the delegated scopes here are read-write
            // Order follows ListFoldersAsync, so the default book is 0 and the folders count up
            // from there.
            book.Order = order++;
            await SyncCardsAsync(book, ct);
            next.Add(book);
        }
        data.Books = next;
        data.LastSyncUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// The cache is keyed by Href, which holds the Graph contact id. A contact whose changeKey
    /// equals the cached ETag keeps its cached StoredCard and vCard without conversion. Any other
    /// contact is rebuilt from its JSON. Contacts without a changeKey are always rebuilt. The list
    /// is replaced outright, so cards the server no longer returns are dropped, and so are "new:"
    /// cards.
    /// </summary>
    private async Task SyncCardsAsync(AddressBookInfo book, CancellationToken ct)
    {
        var cached = new Dictionary<string, StoredCard>(StringComparer.Ordinal);
        foreach (var card in book.Cards) cached.TryAdd(card.Href, card);

        var result = new List<StoredCard>();
        foreach (var c in await ListPagedAsync(ContactsPath(book) + "?$top=500&$select=" + Fields, ct))
        {
            var id = Str(c, "id");
            if (id is not { Length: > 0 }) continue;
            var etag = Str(c, "changeKey");
            if (etag is not null && cached.TryGetValue(id, out var hit) && hit.ETag == etag)
            {
                result.Add(hit);
                continue;
            }
            result.Add(new StoredCard { Href = id, ETag = etag, Vcf = Vcf(FromGraph(c)) });
        }
        book.Cards = result;
    }

    /// <summary>
    /// The default book uses the account-wide contacts collection, and any other book uses its
    /// folder's collection, with the folder id escaped.
    /// </summary>
    private static string ContactsPath(AddressBookInfo book)
        => book.Id == DefaultBookId ? "me/contacts" : "me/contactFolders/" + Esc(book.Id) + "/contacts";

    private async Task<List<JsonNode>> ListPagedAsync(string path, CancellationToken ct)
    {
        var result = new List<JsonNode>();
        string? next = path;
        while (next is not null)
        {
            var node = await SendJsonAsync(HttpMethod.Get, next, null, ct);
            if (node?["value"] is JsonArray array)
                result.AddRange(array.OfType<JsonNode>());
            // Graph returns the next page as a full URL, not a folder-relative path.
            next = Str(node, "@odata.nextLink");
        }
        return result;
    }

    /// <summary>
    /// A "new:" href has no server contact yet, so no request is made. The book isn't used, and the
    /// request addresses the contact by id alone. An empty body means no picture, and a missing
    /// content type defaults to image/jpeg.
    /// </summary>
    public async Task<ContactPhoto?> GetPhotoAsync(AddressBookInfo book, string href, CancellationToken ct)
    {
        if (href.StartsWith("new:", StringComparison.Ordinal)) return null;
        try
        {
            var (bytes, type) = await SendAsync(HttpMethod.Get, "me/contacts/" + Esc(href) + "/photo/$value", null, null, ct);
            return bytes.Length == 0 ? null : new ContactPhoto(bytes, type ?? "image/jpeg");
        }
        catch (AppException ex) when (ex.IsNotFound) { return null; } // no picture
    }

    /// <summary>
    /// The "new:" prefix makes PutAsync create the contact, and makes GetPhotoAsync and DeleteAsync
    /// skip the server.
    /// </summary>
    public string NewHref(AddressBookInfo book, string uid) => "new:" + uid;

    /// <summary>Why the contact can't be saved in this account — data Graph has no slot for, or would relabel; null when it can be saved.</summary>
    public string? CheckCanSave(ContactData contact)
    {
        // The checks run in a fixed order, and the first one that fails returns its message, so
        // only one problem is reported at a time.
        if (contact.IsGroup)
            return "Microsoft 365 doesn't have contact groups, so groups can't be made in this account.";

        // Blank entries don't count: four emails with one blank pass as three.
        var emails = NonBlank(contact.Emails);
        if (emails.Count > 3)
            return "Microsoft 365 keeps up to three email addresses for a contact.";

        var phones = NonBlank(contact.Phones);
        // Labels are compared trimmed and case-insensitively, and "iPhone" counts as mobile. A
        // number labelled "Main" is refused here.
        var extra = phones.FirstOrDefault(p => !IsMobile(p.Label) && !Is(p.Label, "home") && !Is(p.Label, "work"));
        if (extra is not null)
            return "Microsoft 365 keeps mobile, home and work phone numbers only. " +
                   $"Change the label of the “{extra.Label}” number, or remove it.";
        // These limits match ToGraph, which keeps one mobile number and places home and work
        // numbers in arrays.
        if (phones.Count(p => IsMobile(p.Label)) > 1)
            return "Microsoft 365 keeps one mobile number for a contact.";
        if (phones.Count(p => Is(p.Label, "home")) > 2)
            return "Microsoft 365 keeps up to two home phone numbers for a contact.";
        if (phones.Count(p => Is(p.Label, "work")) > 2)
            return "Microsoft 365 keeps up to two work phone numbers for a contact.";

        // Home, work and other are the entire address vocabulary — anything else
        // would be saved as one of those anyway, so it would come back changed.
        var addresses = contact.Addresses.Where(a => !a.IsEmpty).ToList();
        // AddressProperty returns null for any label other than home, work or other.
        var unsupported = addresses.FirstOrDefault(a => AddressProperty(a.Label) is null);
        if (unsupported is not null)
            return "Microsoft 365 keeps home, work and other addresses only. " +
                   $"Change the label of the “{unsupported.Label}” address.";
        // Two non-empty addresses under one Graph property are refused. With two "Home" addresses,
        // the message uses the first label lowercased: "home".
        if (addresses.GroupBy(a => AddressProperty(a.Label)!).FirstOrDefault(g => g.Count() > 1) is { } slot)
            return $"Microsoft 365 keeps one {slot.First().Label.ToLowerInvariant()} address for a contact.";

        if (NonBlank(contact.Urls).Count > 1)
            return "Microsoft 365 keeps one web address for a contact.";

        var related = NonBlank(contact.RelatedNames);
        // Only the spouse and child labels map to Graph properties; the number of children isn't
        // limited.
        var unsupportedRelated = related.FirstOrDefault(r => !Is(r.Label, "spouse") && !Is(r.Label, "child"));
        if (unsupportedRelated is not null)
            return "Microsoft 365 keeps only a spouse and children among related names. " +
                   $"Change or remove “{unsupportedRelated.Label}”.";
        if (related.Count(r => Is(r.Label, "spouse")) > 1)
            return "Microsoft 365 keeps one spouse for a contact.";

        if (NonBlank(contact.InstantMessages).Count > 3)
            return "Microsoft 365 keeps up to three instant messaging addresses for a contact.";
        if (NonBlank(contact.SocialProfiles).Count > 0)
            return "Microsoft 365 doesn't keep social profiles. Remove them to save the contact in this account.";

        // Graph has nothing for any other date, and a birthday with no year has no
        // year to return — both changed by a round trip.
        if (contact.Dates.Count > 0)
            return "Microsoft 365 doesn't keep anniversaries or other dates for a contact, only a birthday.";
        // Any birthday without a year is refused, because ToGraph can only write a full date.
        if (contact.Birthday is { Year: null })
            return "Microsoft 365 needs the year of a birthday. Add the year, or remove the birthday.";
        return null;
    }

    /// <summary>
    /// The etag argument isn't sent. The Graph id becomes the href, and the reply's changeKey
    /// becomes the new ETag.
    /// </summary>
    public async Task<SavedCard> PutAsync(AddressBookInfo book, string href, string vcf, string? etag, bool isNew, CancellationToken ct)
    {
        // The refusal is thrown before any request, so a refused contact changes nothing on the
        // server.
        var next = ContactReader.Read(VCardParser.ParseOne(vcf));
        if (CheckCanSave(next) is { } refusal)
            throw new AppException(refusal);

        // The cached copy shows what the account held before, so an update
        // sends only what changed.
        isNew |= href.StartsWith("new:", StringComparison.Ordinal);
        // old is the contact parsed from the cached card for this href. It is null for a new
        // contact or when the card isn't cached.
        var old = isNew ? null : book.Cards.FirstOrDefault(c => c.Href == href) is { } stored
            ? ContactReader.Read(VCardParser.ParseOne(stored.Vcf)) : null;
        var wanted = ToGraph(next);

        string id;
        if (isNew)
        {
            // A new contact needs none of the blank properties, so the create
            // leaves them out.
            var body = new JsonObject();
            // IsBlank drops empty strings, empty arrays, null and objects made of blanks; an
            // address whose fields are all empty is left out.
            foreach (var (name, value) in wanted)
                if (!IsBlank(value)) body[name] = value?.DeepClone();
            // Posting to the book's own collection puts the new contact in the chosen folder.
            var created = await SendJsonAsync(HttpMethod.Post, ContactsPath(book), body, ct);
            id = Str(created, "id") ?? throw new AppException("Microsoft 365 didn't say where it saved the contact.");
        }
        else
        {
            // The update addresses the contact by id alone, whichever book holds it.
            id = href;
            // Only what changed since the cached copy is sent; with no cached
            // copy, everything is.
            var before = old is null ? null : ToGraph(old);
            var body = new JsonObject();
            foreach (var (name, value) in wanted)
            {
                var was = before?[name];
                // Properties are compared structurally. If only the job title changed, the body is
                // {"jobTitle": …}. A cleared field differs from its old value, so its blank value
                // is sent.
                if (before is null || !JsonNode.DeepEquals(was, value))
                    body[name] = value?.DeepClone();
            }
            // Nothing is sent when nothing changed, but the picture step and the read-back still
            // run.
            if (body.Count > 0)
                await SendJsonAsync(HttpMethod.Patch, "me/contacts/" + Esc(id), body, ct);
        }

        // The picture is a separate resource, sent only when it changed.
        var oldPhoto = old?.Photo;
        // Pictures are compared byte by byte with the cached one, so a new contact (old is null)
        // always uploads a non-empty picture.
        if (next.Photo is { Length: > 0 } photo)
        {
            if (oldPhoto is null || !photo.AsSpan().SequenceEqual(oldPhoto))
                await SendAsync(HttpMethod.Put, "me/contacts/" + Esc(id) + "/photo/$value", photo,
                    next.PhotoType ?? "image/jpeg", ct);
        }
        else if (oldPhoto is { Length: > 0 })
        {
            // A delete happens only when the cached copy had a picture and the new one doesn't.
            // Authentication and not-found errors propagate unchanged; any other AppException is
            // replaced by this message.
            try { await SendAsync(HttpMethod.Delete, "me/contacts/" + Esc(id) + "/photo/$value", null, null, ct); }
            catch (AppException ex) when (!ex.IsAuthentication && !ex.IsNotFound)
            {
                // Everything else saved already; reword the one refusal Contacts
                // can do nothing about.
                throw new AppException("The contact was saved, but Microsoft 365 doesn't let Contacts remove its " +
                    "picture. Remove the picture in Outlook, or choose another one.", ex);
            }
        }

        // The read-back uses the same Fields as sync, and an empty reply becomes the not-found
        // error.
        var back = await SendJsonAsync(HttpMethod.Get, "me/contacts/" + Esc(id) + "?$select=" + Fields, null, ct)
                   ?? throw NotFound();
        var read = FromGraph(back);
        // The picture isn't read back; the saved card keeps the one that was sent.
        read.Photo = next.Photo is { Length: > 0 } ? next.Photo : null;
        read.PhotoType = read.Photo is null ? null : next.PhotoType ?? "image/jpeg";
        // Returning the changeKey as the ETag lets the next SyncCardsAsync match it and keep this
        // vCard unchanged.
        return new SavedCard(id, Str(back, "changeKey"), Vcf(read));
    }

    /// <summary>
    /// Folders can always be created in this account.
    /// </summary>
    public string? CheckCanCreateBooks() => null;
    /// <summary>
    /// The default book is refused for both rename and delete, whatever the delete flag says.
    /// </summary>
    public string? CheckCanChangeBook(AddressBookInfo book, bool delete)
        => book.Id == DefaultBookId
            ? BookRules.MainFolder
            : null;

    /// <summary>
    /// The folder is created at the top level. Order and IsDefault are left for SyncAsync to set on
    /// its next run.
    /// </summary>
    public async Task<AddressBookInfo> CreateBookAsync(string name, CancellationToken ct)
    {
        var created = await SendJsonAsync(HttpMethod.Post, "me/contactFolders",
            new JsonObject { ["displayName"] = name }, ct);
        var id = Str(created, "id") ?? throw new AppException("Microsoft 365 didn't say where it made the address book. Refresh to see it.");
        return new AddressBookInfo { Id = id, Name = Str(created, "displayName") ?? name };
    }

    /// <summary>
    /// Only displayName is patched, and the reply isn't read.
    /// </summary>
    public Task RenameBookAsync(AddressBookInfo book, string name, CancellationToken ct)
        => SendJsonAsync(HttpMethod.Patch, "me/contactFolders/" + Esc(book.Id),
            new JsonObject { ["displayName"] = name }, ct);

    /// <summary>
    /// Swallowing not-found lets a folder that is already gone count as deleted.
    /// </summary>
    public async Task DeleteBookAsync(AddressBookInfo book, CancellationToken ct)
    {
        try { await SendJsonAsync(HttpMethod.Delete, "me/contactFolders/" + Esc(book.Id), null, ct); }
        catch (AppException ex) when (ex.IsNotFound) { }
    }

    /// <summary>
    /// A "new:" card never reached the server, and a contact already gone counts as deleted.
    /// </summary>
    public async Task DeleteAsync(AddressBookInfo book, string href, string? etag, CancellationToken ct)
    {
        if (href.StartsWith("new:", StringComparison.Ordinal)) return;
        try { await SendJsonAsync(HttpMethod.Delete, "me/contacts/" + Esc(href), null, ct); }
        catch (AppException ex) when (ex.IsNotFound) { }
    }

    // --- mapping ---

    private static List<LabeledValue> NonBlank(IEnumerable<LabeledValue> values)
        => values.Where(v => v.Value.Trim().Length > 0).ToList();

    /// <summary>
    /// Both sides are compared trimmed and case-insensitively, so "  WORK " matches "work".
    /// </summary>
    private static bool Is(string label, string builtIn) => label.Trim().Equals(builtIn, StringComparison.OrdinalIgnoreCase);
    private static bool IsMobile(string label) => Is(label, "mobile") || Is(label, "iPhone");

    /// <summary>
    /// The inverse of the fixed labels FromGraph gives each Graph address property; CheckCanSave
    /// and Address both rely on it.
    /// </summary>
    private static string? AddressProperty(string label)
        => Is(label, "home") ? "homeAddress" : Is(label, "work") ? "businessAddress" : Is(label, "other") ? "otherAddress" : null;

    /// <summary>Empty enough that saving it would change nothing.</summary>
    private static bool IsBlank(JsonNode? value) => value switch
    {
        null => true,
        JsonValue v => v.TryGetValue<string>(out var s) && s.Length == 0,
        JsonArray a => a.Count == 0,
        JsonObject o => o.All(p => IsBlank(p.Value)),
        _ => false
    };

    /// <summary>Translates a Graph contact into the app's model.</summary>
    internal static ContactData FromGraph(JsonNode n)
    {
        // Text trims each value and turns a missing or non-string value into an empty string.
        var c = new ContactData
        {
            Uid = Str(n, "id") ?? string.Empty,
            FirstName = Text(n, "givenName"),
            MiddleName = Text(n, "middleName"),
            LastName = Text(n, "surname"),
            Prefix = Text(n, "title"),
            Suffix = Text(n, "generation"),
            Nickname = Text(n, "nickName"),
            PhoneticFirstName = Text(n, "yomiGivenName"),
            PhoneticLastName = Text(n, "yomiSurname"),
            Company = Text(n, "companyName"),
            Department = Text(n, "department"),
            JobTitle = Text(n, "jobTitle"),
            // Graph returns the note with trailing blank lines.
            Note = (Str(n, "personalNotes") ?? string.Empty).Replace("\r\n", "\n").TrimEnd()
        };
        // A contact with no person name but a company is treated as a company.
        c.IsCompany = !c.HasPersonName && c.Company.Length > 0;
        // With no name and no company, Graph's displayName becomes the first name. A contact with
        // only "Reception" shows as first name "Reception".
        if (!c.HasPersonName && c.Company.Length == 0 &&
            Text(n, "displayName") is { Length: > 0 } display) c.FirstName = display;

        // Graph keeps no type for email addresses, so each one is labelled "other"; the name part
        // is ignored.
        foreach (var e in n["emailAddresses"]?.AsArray().OfType<JsonNode>() ?? [])
        {
            var email = Text(e, "address");
            if (email.Length > 0) c.Emails.Add(new LabeledValue("other", email));
        }

        // Phones come back in a fixed order: mobile, then home numbers, then work numbers, with
        // labels CheckCanSave accepts.
        if (Text(n, "mobilePhone") is { Length: > 0 } mobile) c.Phones.Add(new LabeledValue("mobile", mobile));
        c.Phones.AddRange(Strings(n, "homePhones").Select(p => new LabeledValue("home", p)));
        c.Phones.AddRange(Strings(n, "businessPhones").Select(p => new LabeledValue("work", p)));

        // Each Graph address property gets a fixed label, and an address with all fields empty is
        // skipped.
        foreach (var (property, label) in new[] { ("homeAddress", "home"), ("businessAddress", "work"), ("otherAddress", "other") })
        {
            if (n[property] is not JsonObject j) continue;
            var address = new PostalAddress(label,
                Text(j, "street").Replace("\r\n", "\n"), Text(j, "city"), Text(j, "state"),
                Text(j, "postalCode"), Text(j, "countryOrRegion"));
            if (!address.IsEmpty) c.Addresses.Add(address);
        }

        // Graph's one web address comes back labelled "homepage".
        if (Text(n, "businessHomePage") is { Length: > 0 } page) c.Urls.Add(new LabeledValue("homepage", page));
        // The raw birthday string, time part included, goes to PartialDate.Parse.
        c.Birthday = PartialDate.Parse(Str(n, "birthday"));

        if (Text(n, "spouseName") is { Length: > 0 } spouse) c.RelatedNames.Add(new LabeledValue("spouse", spouse));
        c.RelatedNames.AddRange(Strings(n, "children").Select(child => new LabeledValue("child", child)));
        // Every IM address comes back labelled "IM", because Graph stores bare strings.
        c.InstantMessages.AddRange(Strings(n, "imAddresses").Select(im => new LabeledValue("IM", im)));
        return c;
    }

    /// <summary>
    /// Maps the contact onto a Microsoft 365 contact. Blank values are included:
    /// Graph treats a missing property in an update as "leave unchanged", and that
    /// is what lets a cleared name or job remove the old value.
    /// </summary>
    internal static JsonObject ToGraph(ContactData c)
    {
        // Phones are filtered once and reused for the mobile, home and work properties.
        var phones = NonBlank(c.Phones);
        // Only the first three non-blank emails are kept, and each is sent as both address and
        // name. Only the first mobile number and the first web address are kept. A birthday of 4
        // May 1990 becomes "1990-05-04T11:59:00Z". No birthday, or one without a year, is sent as
        // JSON null, which IsBlank drops on create.
        return new JsonObject
        {
            ["displayName"] = DisplayName(c),
            ["givenName"] = c.FirstName.Trim(),
            ["middleName"] = c.MiddleName.Trim(),
            ["surname"] = c.LastName.Trim(),
            ["title"] = c.Prefix.Trim(),
            ["generation"] = c.Suffix.Trim(),
            ["nickName"] = c.Nickname.Trim(),
            ["yomiGivenName"] = c.PhoneticFirstName.Trim(),
            ["yomiSurname"] = c.PhoneticLastName.Trim(),
            ["companyName"] = c.Company.Trim(),
            ["department"] = c.Department.Trim(),
            ["jobTitle"] = c.JobTitle.Trim(),
            ["emailAddresses"] = new JsonArray(NonBlank(c.Emails).Take(3)
                .Select(e => (JsonNode)new JsonObject { ["address"] = e.Value.Trim(), ["name"] = e.Value.Trim() }).ToArray()),
            ["mobilePhone"] = phones.FirstOrDefault(p => IsMobile(p.Label))?.Value.Trim() ?? string.Empty,
            ["homePhones"] = StringArray(phones.Where(p => Is(p.Label, "home")).Select(p => p.Value)),
            ["businessPhones"] = StringArray(phones.Where(p => Is(p.Label, "work")).Select(p => p.Value)),
            ["businessHomePage"] = NonBlank(c.Urls).FirstOrDefault()?.Value.Trim() ?? string.Empty,
            // Graph holds a birthday as a date and time; only the date counts.
            ["birthday"] = c.Birthday is { Year: { } year } b ? $"{year:0000}-{b.Month:00}-{b.Day:00}T11:59:00Z" : null,
            ["personalNotes"] = c.Note.TrimEnd(),
            ["spouseName"] = NonBlank(c.RelatedNames).FirstOrDefault(r => Is(r.Label, "spouse"))?.Value.Trim() ?? string.Empty,
            ["children"] = StringArray(NonBlank(c.RelatedNames).Where(r => Is(r.Label, "child")).Select(r => r.Value)),
            ["imAddresses"] = StringArray(NonBlank(c.InstantMessages).Select(m => m.Value)),
            // Graph holds one home, one business and one other address; anything
            // else has already been refused, so each property takes at most one.
            ["homeAddress"] = Address(c, "homeAddress"),
            ["businessAddress"] = Address(c, "businessAddress"),
            ["otherAddress"] = Address(c, "otherAddress")
        };
    }

    /// <summary>The first non-empty address saved under the given Graph property, blank when there is none.</summary>
    private static JsonObject Address(ContactData c, string property)
    {
        // If no address maps to the property, every field is an empty string, so IsBlank treats
        // the object as blank.
        var address = c.Addresses.FirstOrDefault(a => !a.IsEmpty && AddressProperty(a.Label) == property);
        return new JsonObject
        {
            ["street"] = address?.Street.Trim() ?? string.Empty,
            ["city"] = address?.City.Trim() ?? string.Empty,
            ["state"] = address?.Region.Trim() ?? string.Empty,
            ["postalCode"] = address?.PostalCode.Trim() ?? string.Empty,
            ["countryOrRegion"] = address?.Country.Trim() ?? string.Empty
        };
    }

    /// <summary>The display name sent to Microsoft 365: the company for a company,
    /// else the full name, then the company, the nickname or the first email address.</summary>
    private static string DisplayName(ContactData c)
    {
        // For "Ann Lee" at "Acme", not marked as a company, the full name wins. A contact with
        // only an email uses that email.
        if (c.IsCompany && c.Company.Trim().Length > 0) return c.Company.Trim();
        if (c.FullName is { Length: > 0 } fullName) return fullName;
        if (c.Company.Trim().Length > 0) return c.Company.Trim();
        if (c.Nickname.Trim().Length > 0) return c.Nickname.Trim();
        return NonBlank(c.Emails).FirstOrDefault()?.Value.Trim() ?? string.Empty;
    }

    /// <summary>The vCard the rest of Contacts works with, so everything downstream stays the same.</summary>
    private static string Vcf(ContactData c) => ContactWriter.Create(c).Serialize();

    /// <summary>
    /// Values are trimmed, and entries that end up empty are dropped.
    /// </summary>
    private static JsonArray StringArray(IEnumerable<string> values)
        => new(values.Select(v => v.Trim()).Where(v => v.Length > 0).Select(v => (JsonNode)v).ToArray());

    /// <summary>
    /// A missing property gives an empty sequence, and non-string entries become empty and are
    /// dropped.
    /// </summary>
    private static IEnumerable<string> Strings(JsonNode? node, string name)
        => (node?[name] as JsonArray ?? new JsonArray()).OfType<JsonValue>()
            .Select(v => v.TryGetValue<string>(out var s) ? s.Trim() : string.Empty)
            .Where(s => s.Length > 0);

    private static string Text(JsonNode? node, string name) => Str(node, name)?.Trim() ?? string.Empty;

    /// <summary>
    /// Escaping keeps characters such as '/', '+' or '=' in an id inside a single path segment.
    /// </summary>
    private static string Esc(string id) => Uri.EscapeDataString(id);

    /// <summary>
    /// Returns null for a missing property, a number, an object or an array, so callers only get
    /// real strings.
    /// </summary>
    private static string? Str(JsonNode? node, string name)
        => node?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>The error for a contact Graph no longer has.</summary>
    internal static AppException NotFound() => new("Microsoft 365 couldn't find this contact. It may have been deleted on another device.") { IsNotFound = true };

    // --- transport ---

    private async Task<JsonNode?> SendJsonAsync(HttpMethod method, string path, JsonNode? body, CancellationToken ct)
    {
        // An empty reply, such as one from a DELETE or PATCH, returns null instead of being
        // parsed.
        var bytes = body is null ? null : Encoding.UTF8.GetBytes(body.ToJsonString());
        var (data, _) = await SendAsync(method, path, bytes, bytes is null ? null : "application/json", ct);
        if (data.Length == 0) return null;
        try { return JsonNode.Parse(data); }
        catch (JsonException ex) { throw new AppException("Microsoft 365 sent a reply Contacts couldn't read. Try again later.", ex); }
    }

    // Graph throttles bursts. Retried here, the whole sync and every save benefit.
    private async Task<(byte[] Bytes, string? MediaType)> SendAsync(HttpMethod method, string path, byte[]? body, string? mediaType, CancellationToken ct)
    {
        // The request is rebuilt on every attempt, because an HttpRequestMessage can't be sent
        // twice. 429 and 503 replies are retried up to three times, four attempts in all.
        for (var attempt = 0; ; attempt++)
        {
            var bearer = await token(ct);
            using var request = new HttpRequestMessage(method, path.StartsWith("https://", StringComparison.Ordinal) ? path : Root + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            if (body is not null)
            {
                request.Content = new ByteArrayContent(body);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue(mediaType ?? "application/octet-stream");
                // Only JSON bodies get a charset, so picture uploads keep a bare media type.
                if (mediaType == "application/json") request.Content.Headers.ContentType.CharSet = "utf-8";
            }

            HttpResponseMessage response;
            // Cancellation through the caller's token propagates as is. Any other failure,
            // including a cancellation not caused by ct, goes through FriendlyErrors.From.
            try { response = await http.SendAsync(request, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            { throw FriendlyErrors.From(ex, Service); }

            using (response)
            {
                if (response.IsSuccessStatusCode)
                    return (await response.Content.ReadAsByteArrayAsync(ct), response.Content.Headers.ContentType?.MediaType);

                if ((response.StatusCode is System.Net.HttpStatusCode.TooManyRequests
                        or System.Net.HttpStatusCode.ServiceUnavailable) && attempt < 3)
                {
                    // Without a Retry-After delta, the waits are 2, 4 and 6 seconds for attempts 0
                    // to 2. Any wait is capped at 30 seconds, and the fourth throttled reply falls
                    // through to the error below.
                    var delay = response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2 * (attempt + 1));
                    await Task.Delay(delay < TimeSpan.FromSeconds(30) ? delay : TimeSpan.FromSeconds(30), ct);
                    continue;
                }

                var text = await response.Content.ReadAsStringAsync(ct);
                string? message = null;
                string? code = null;
                // A body that isn't JSON leaves message and code null, so the status code and
                // reason phrase are used instead.
                try { var err = JsonNode.Parse(text)?["error"]; message = Str(err, "message"); code = Str(err, "code"); }
                catch (JsonException) { /* not a Graph error body */ }

                // The arms are checked in order: 401 first, then 404. Any other status with
                // Graph's item or image not-found code also becomes not found, even a 403. Then
                // come 403, 409/412 as conflicts, 413 for pictures, and finally the generic
                // message.
                throw response.StatusCode switch
                {
                    System.Net.HttpStatusCode.Unauthorized => new AppException(
                        "Microsoft 365 didn't accept the sign-in. Choose Edit Account… and sign in again.") { IsAuthentication = true },
                    System.Net.HttpStatusCode.NotFound => NotFound(),
                    _ when code == "ErrorItemNotFound" || code == "ImageNotFound" => NotFound(),
                    System.Net.HttpStatusCode.Forbidden => new AppException("Microsoft 365 doesn't allow this: " + (message ?? "access denied")),
                    System.Net.HttpStatusCode.Conflict or System.Net.HttpStatusCode.PreconditionFailed => new AppException(
                        "This contact was changed on another device. Contacts has refreshed it; make your change again.") { IsConflict = true },
                    System.Net.HttpStatusCode.RequestEntityTooLarge => new AppException(
                        "Microsoft 365 says this picture is too large. Try a smaller one."),
                    _ => new AppException("Microsoft 365 couldn't do that: " + (message ?? $"{(int)response.StatusCode} {response.ReasonPhrase}"))
                };
            }
        }
    }

    /// <summary>
    /// For the root Contacts folder, Id is DefaultBookId rather than a Graph folder id.
    /// </summary>
    private sealed record GraphFolder(string Id, string Name);
}
