/*
 * Connects the app's address books to an Exchange mailbox over EWS: it builds SOAP request bodies
 * as XML, sends them through an EwsClient, and turns EWS failures into AppExceptions. SyncAsync
 * lists the contact folders that are outside Deleted Items. For each folder it pages through
 * SyncFolderItems from the sync state stored in the book's CTag, then fetches only the changed
 * items with GetItem and turns each one into a vCard. PutAsync works the other way: it parses the
 * edited vCard, checks with CheckCanSave that it fits Exchange's fixed slots, and maps the old and
 * new contact onto slot-keyed Field maps. It then sends either a full CreateItem or only the
 * differing fields in an UpdateItem, handles the photo attachment, and reads the saved item back.
 * Each TEL and EMAIL on a vCard written here carries the slot it came from, so the next save can
 * put every value back where it was.
 */
using System.Globalization;
using System.Net.Http;
using Contacts.Core.VCard;
using IxvaRen;
using IxvaRen.Exchange;
using static IxvaRen.Exchange.EwsClient;
using System.Xml.Linq;
using Diag = System.Diagnostics;
using X = System.Xml.Linq;

namespace Contacts.Core.Accounts;

/// <summary>
/// Speaks EWS — the same web service Outlook uses for Exchange accounts.
///
/// Books are the account's contact folders. Browsing uses <c>SyncFolderItems</c>: the server keeps a sync
/// state per folder and returns only what changed, just as a CardDAV server returns ctags. EWS' own change
/// key (sent back on every save) is what keeps one phone and an Outlook user from overwriting each other.
///
/// Contacts are kept as vCards, so the rest of the app reads them like any other backend's.
/// </summary>
public sealed class EwsContactAccount : IContactAccount
{
    public const string Service = "Exchange";
    internal const string KeyParam = "X-EWS-KEY"; // the slot a TEL or EMAIL was read from (see Assign)

    /// <summary>
    /// Short names for the EWS types and messages namespaces taken from EwsClient; every element
    /// built or looked up here is qualified with one of them, and a name in the wrong namespace
    /// simply isn't matched by Element or Descendants.
    /// </summary>
    internal static readonly X.XNamespace T = Types;
    internal static readonly X.XNamespace M = Messages;

    // Extended properties Exchange stores but whose NAME isn't in its schema: the Prefix slot (hex) and the
    // phonetic name parts (well-known address set).
    const string PrefixField = "ext:Prefix";
    const string PhoneticFirstField = "ext:PhoneticFirstName";
    const string PhoneticLastField = "ext:PhoneticLastName";

    // Field URIs. A field is either a named one ("contacts:EmailAddress") or an indexed slot
    // ("contacts:EmailAddress:EmailAddress1"); in a SetItemField the latter is an IndexedFieldURI.
    const string BodyField = "item:Body";
    const string EmailField = "contacts:EmailAddress";
    const string PhoneField = "contacts:PhoneNumber";
    const string AddressField = "contacts:PhysicalAddress:"; // + Street, City, State, CountryOrRegion, PostalCode
    const string ImField = "contacts:ImAddress";

    /// <summary>
    /// Added to every GetItem in GetContactsAsync next to AllProperties, so the three extended
    /// fields and HasPicture come back with each contact for ReadContact and PutAsync to read.
    /// </summary>
    private static readonly X.XElement[] ExtraProperties =
    [
        ExtendedUri(PrefixField), ExtendedUri(PhoneticFirstField), ExtendedUri(PhoneticLastField),
        new(T + "FieldURI", new X.XAttribute("FieldURI", "contacts:HasPicture"))
    ];

    // Phone slots and the label each one reads back as, in the order they're filled.
    private static readonly (string Key, string Label)[] PhoneKeys =
    [
        ("MobilePhone", "mobile"), ("HomePhone", "home"), ("HomePhone2", "home"), ("BusinessPhone", "work"),
        ("BusinessPhone2", "work"), ("CompanyMainPhone", "main"), ("HomeFax", "home fax"),
        ("BusinessFax", "work fax"), ("OtherFax", "other fax"), ("Pager", "pager"),
        ("OtherTelephone", "other"), ("PrimaryPhone", "primary"), ("CarPhone", "car"),
        ("AssistantPhone", "assistant"), ("Callback", "callback"), ("RadioPhone", "radio"),
        ("Isdn", "ISDN"), ("Telex", "telex"), ("TtyTddPhone", "TTY/TDD")
    ];
    /// <summary>
    /// Three email slots; CheckCanSave refuses a fourth non-blank address, and Assign offers them
    /// to any email in this order.
    /// </summary>
    private static readonly string[] EmailKeys = ["EmailAddress1", "EmailAddress2", "EmailAddress3"];
    /// <summary>
    /// Three IM slots, offered in this order; ReadContact also reads them back in this key order.
    /// </summary>
    private static readonly string[] ImKeys = ["ImAddress1", "ImAddress2", "ImAddress3"];
    /// <summary>
    /// Address slots keyed by the label they read back as; AddressKey matches a vCard label against
    /// these labels, so only home, work and other addresses have a slot.
    /// </summary>
    private static readonly (string Key, string Label)[] AddressKeys =
        [("Home", "home"), ("Business", "work"), ("Other", "other")];
    /// <summary>
    /// The parts of one PhysicalAddresses entry, in the order ContactXml writes them; each part is
    /// its own field URI under AddressField.
    /// </summary>
    private static readonly string[] AddressParts = ["Street", "City", "State", "CountryOrRegion", "PostalCode"];
    /// <summary>
    /// The related-name labels with a field of their own; CheckCanSave refuses any other label, and
    /// Fields maps these to SpouseName, Children, AssistantName and Manager.
    /// </summary>
    private static readonly string[] RelatedLabels = ["spouse", "child", "assistant", "manager"];

    // The contact's child elements must appear in the order of the EWS schema.
    private static readonly string[] ContactOrder =
    [
        "FileAs", "DisplayName", "GivenName", "MiddleName", "Nickname", "CompanyName", "EmailAddresses",
        "PhysicalAddresses", "PhoneNumbers", "AssistantName", "Birthday", "BusinessHomePage", "Children",
        "Department", "Generation", "ImAddresses", "JobTitle", "Manager", "SpouseName", "Surname",
        "WeddingAnniversary"
    ];

    /// <summary>
    /// Sends every request. CallAsync wraps it so an EwsException becomes an AppException;
    /// SyncCardsAsync calls it directly so it can still see the raw code of an invalid sync state.
    /// </summary>
    private readonly EwsClient _ews;

    /// <summary>
    /// The server URL goes through the same NormalizeUrl step the public helper offers before the
    /// client is built; handler lets a caller supply its own HTTP pipeline.
    /// </summary>
    public EwsContactAccount(AccountSettings settings, string password, HttpMessageHandler? handler = null)
    {
        Settings = settings;
        _ews = new EwsClient(NormalizeUrl(settings.ServerUrl), settings.UserName, password,
            ContactsApp.Identity, handler);
    }

    public AccountSettings Settings { get; }

    /// <summary>
    /// Contact groups are skipped by SyncCardsAsync and refused by CheckCanSave.
    /// </summary>
    public bool SupportsGroups => false;
    // A listing asks only for HasPicture; photos come back one contact at a time.
    public bool FetchesPhotosSeparately => true;

    // -- URL handling -------------------------------------------------------------------------------------

    /// <summary>The EWS endpoint for what the user typed.</summary>
    public static Uri NormalizeUrl(string text) => EwsClient.NormalizeUrl(text);

    /// <summary>Where <paramref name="address"/>'s mailbox lives, or null if it can't be found.</summary>
    public static string? GuessUrl(string address) => EwsClient.GuessUrl(address);

    // -- Browsing -----------------------------------------------------------------------------------------

    private async Task<List<EwsFolder>> ListFoldersAsync(CancellationToken ct)
    {
        // Item errors aren't thrown here: a folder the server can't resolve simply comes back as null.
        var folderIds = (await CallAsync(new X.XElement(M + "GetFolder",
                new X.XElement(M + "FolderShape", new X.XElement(T + "BaseShape", "IdOnly")),
                new X.XElement(M + "FolderIds",
                    new X.XElement(T + "DistinguishedFolderId", new X.XAttribute("Id", "contacts")),
                    new X.XElement(T + "DistinguishedFolderId", new X.XAttribute("Id", "deleteditems")))), ct,
                throwOnItemError: false))
            .Descendants(M + "GetFolderResponseMessage")
            .Select(r => r.Attribute("ResponseClass")?.Value == "Success"
                ? r.Descendants(T + "FolderId").FirstOrDefault()?.Attribute("Id")?.Value : null)
            .ToList();
        // The answers are read by position: the first as the mailbox's own contacts folder and the
        // second as Deleted Items. A failed answer leaves null in its place, and a missing answer
        // also gives null.
        var defaultFolderId = folderIds.ElementAtOrDefault(0);
        var deletedId = folderIds.ElementAtOrDefault(1);

        // Going deep under msgfolderroot reaches the contact folders wherever the user put them — and their
        // subfolders.
        var all = (await CallAsync(new X.XElement(M + "FindFolder", new X.XAttribute("Traversal", "Deep"),
                new X.XElement(M + "FolderShape",
                    new X.XElement(T + "BaseShape", "Default"),
                    new X.XElement(T + "AdditionalProperties",
                        new X.XElement(T + "FieldURI", new X.XAttribute("FieldURI", "folder:ParentFolderId")),
                        new X.XElement(T + "FieldURI", new X.XAttribute("FieldURI", "folder:FolderClass")),
                        new X.XElement(T + "FieldURI", new X.XAttribute("FieldURI", "folder:EffectiveRights")))),
                new X.XElement(M + "ParentFolderIds", new X.XElement(T + "DistinguishedFolderId",
                    new X.XAttribute("Id", "msgfolderroot")))), ct))
            .Descendants(T + "Folders").Elements()
            .Select(f => new
            {
                Id = f.Element(T + "FolderId")?.Attribute("Id")?.Value ?? "",
                Parent = f.Element(T + "ParentFolderId")?.Attribute("Id")?.Value ?? "",
                Name = f.Element(T + "DisplayName")?.Value ?? "Contacts",
                Class = f.Element(T + "FolderClass")?.Value ?? (f.Name.LocalName == "ContactsFolder" ? "IPF.Contact" : ""),
                CanWrite = f.Element(T + "EffectiveRights")?.Element(T + "CreateContents")?.Value != "false"
            })
            .Where(f => f.Id.Length > 0).ToList();
        // Maps each found folder's id to its parent's id, so a folder can be walked upward.
        var parents = all.ToDictionary(f => f.Id, f => f.Parent, StringComparer.Ordinal);

        // True when some ancestor of id is Deleted Items. The walk stops after 16 steps or at a
        // parent that isn't in the listing, so a cycle in the parent ids can't loop forever.
        bool InDeletedItems(string id)
        {
            for (int depth = 0; depth < 16 && parents.TryGetValue(id, out var p); depth++)
            {
                if (p == deletedId) return true;
                id = p;
            }
            return false;
        }

        // Only IPF.Contact folders become books. When Deleted Items couldn't be resolved, nothing
        // is filtered out; otherwise Deleted Items itself and every folder below it are dropped. A
        // folder counts as writable unless EffectiveRights says CreateContents is false.
        return all
            .Where(f => f.Class == "IPF.Contact")
            .Where(f => deletedId is null || (f.Id != deletedId && !InDeletedItems(f.Id)))
            .Select(f => new EwsFolder(f.Id, f.Name, ReadOnly: !f.CanWrite, IsDefault: f.Id == defaultFolderId))
            .ToList();
    }

    /// <summary>
    /// The number of contact folders found. A failed request throws from CallAsync, so a return of
    /// 0 means the call worked but found no contact folders.
    /// </summary>
    public async Task<int> VerifyAsync(CancellationToken ct) => (await ListFoldersAsync(ct)).Count;

    /// <summary>
    /// Rebuilds data.Books from the server's folder list. OrderByDescending puts the default folder
    /// first, Order numbers the books in that sequence, and a book whose folder no longer appears
    /// is not carried over.
    /// </summary>
    public async Task SyncAsync(AccountData data, CancellationToken ct)
    {
        var folders = await ListFoldersAsync(ct);
        var byId = data.Books.ToDictionary(b => b.Id, StringComparer.Ordinal);
        var next = new List<AddressBookInfo>();
        int order = 0;
        foreach (var folder in folders.OrderByDescending(r => r.IsDefault))
        {
            // A book seen before is reused by Id, so its cards and sync state survive and only
            // changes are fetched. A new folder starts with no CTag, which SyncCardsAsync treats
            // as a full read.
            var book = byId.TryGetValue(folder.Id, out var old) ? old : new AddressBookInfo { Id = folder.Id };
            book.Name = folder.Name;
            book.ReadOnly = folder.ReadOnly;
            book.IsDefault = folder.IsDefault;
            book.Order = order++;
            await SyncCardsAsync(book, ct);
            next.Add(book);
        }
        data.Books = next;
        // data.Books and LastSyncUtc are replaced only after every folder has synced. An exception
        // part way through keeps the old list, though books reused by Id may already hold new
        // cards.
        data.LastSyncUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Brings book.Cards up to date from the folder's sync feed. It collects the ids created,
    /// updated or deleted since book.CTag, fetches the created and updated ones together after
    /// paging ends, and stores the final sync state back in CTag.
    /// </summary>
    private async Task SyncCardsAsync(AddressBookInfo book, CancellationToken ct)
    {
        var state = book.CTag; // the EWS sync state the previous pass ended at
        // Cards keyed by href, which for this backend is the EWS item id.
        var cards = book.Cards.ToDictionary(c => c.Href, StringComparer.Ordinal);
        // Without a sync state the request carries no SyncState and the feed starts from the
        // beginning. The stored cards are dropped so that the replay rebuilds them; otherwise a
        // card the replay doesn't list would linger.
        if (state is null) cards.Clear();
        // Ids to fetch once paging is done; a later Delete in the same pass takes an id back out.
        var changed = new HashSet<string>(StringComparer.Ordinal);

        // At most 200 pages of 512 changes, so up to 102,400 changes in one pass. The state
        // reached is still stored, so a longer feed carries on from there on the next sync.
        for (int page = 0; page < 200; page++) // bounded: a runaway feed can't hang the pass
        {
            var call = new X.XElement(M + "SyncFolderItems",
                new X.XElement(M + "ItemShape", new X.XElement(T + "BaseShape", "IdOnly")),
                new X.XElement(M + "SyncFolderId",
                    new X.XElement(T + "FolderId", new X.XAttribute("Id", book.Id))),
                state is null ? null : new X.XElement(M + "SyncState", state),
                new X.XElement(M + "MaxChangesReturned", 512));
            X.XElement answer;
            // The client is called directly rather than through CallAsync so that the raw EWS code
            // is still there for the invalid-state filter below.
            try { answer = await _ews.CallAsync(call, ct); }
            catch (EwsException ex) when ((ex.Code == "ErrorInvalidSyncStateData"
                || ex.Code == "ErrorInvalidSyncStateDataValue") && state is not null)
            {
                // The folder was rebuilt (mailbox import, journal reset): start over from nothing.
                state = null; cards.Clear(); changed.Clear();
                // A restart uses up one of the 200 pages. Because the filter needs a non-null
                // state, a folder that rejects even a fresh sync throws instead of retrying
                // forever.
                continue;
            }
            catch (EwsException ex) { throw Translate(ex); }

            // The name of each change element says what happened; the item id is looked up
            // anywhere below it.
            foreach (var change in answer.Descendants(M + "Changes").Elements())
            {
                var id = change.Descendants(T + "ItemId").FirstOrDefault()?.Attribute("Id")?.Value;
                if (id is null) continue;
                // A delete cancels a pending fetch of the same id, so an item created and deleted
                // within one pass is never requested.
                if (change.Name == T + "Delete") { cards.Remove(id); changed.Remove(id); continue; }
                // Any other kind of change is ignored.
                if (change.Name != T + "Create" && change.Name != T + "Update") continue;
                // Contact groups aren't read into the book.
                if (change.Elements().Any(e => e.Name == T + "DistributionList")) continue;
                changed.Add(id);
            }
            // The latest state wins; a page without one keeps the state from before.
            state = answer.Descendants(M + "SyncState").FirstOrDefault()?.Value ?? state;
            // Paging stops unless the server explicitly says that more changes remain, so a
            // missing IncludesLastItemInRange also ends the loop.
            if (answer.Descendants(M + "IncludesLastItemInRange").FirstOrDefault()?.Value != "false") break;
        }

        if (changed.Count > 0)
        {
            // One call to GetContactsAsync, which batches the ids by 50. Each card's ETag is the
            // item's ChangeKey, which PutAsync later sends back with an update.
            var contacts = await GetContactsAsync([.. changed], ct);
            foreach (var c in contacts)
                cards[c.Id] = new StoredCard { Href = c.Id, ETag = c.ChangeKey, Vcf = c.Vcf };
            // GetItem skips an item it can't load (a system or deleted item listed as changed). Dropping
            // anything from the listing that GetItem didn't return keeps such an item out of the book.
            var found = contacts.Select(c => c.Id).ToHashSet(StringComparer.Ordinal);
            foreach (var id in changed.Where(id => !found.Contains(id))) cards.Remove(id);
        }

        // Cards come out in the dictionary's enumeration order, not the server's.
        book.Cards = [.. cards.Values];
        // The state is stored together with the cards, so both describe the same point in the
        // feed.
        book.CTag = state;
    }

    // -- Reading ------------------------------------------------------------------------------------------

    private async Task<List<EwsContact>> GetContactsAsync(IReadOnlyList<string> ids, CancellationToken ct)
    {
        // Collects contacts in GetItem calls of up to 50 ids each. Failed items are skipped, so
        // the result can be shorter than ids; its order is the order of the responses.
        var result = new List<EwsContact>();
        foreach (var chunk in ids.Chunk(50))
        {
            // Asks for AllProperties plus fresh copies of the shared ExtraProperties templates,
            // and asks for the body as text, which ReadContact puts into Note after normalising
            // line endings.
            var body = new X.XElement(M + "GetItem",
                new X.XElement(M + "ItemShape",
                    new X.XElement(T + "BaseShape", "AllProperties"),
                    new X.XElement(T + "BodyType", "Text"),
                    new X.XElement(T + "AdditionalProperties", ExtraProperties.Select(p => new X.XElement(p)))),
                new X.XElement(M + "ItemIds", chunk.Select(id =>
                    new X.XElement(T + "ItemId", new X.XAttribute("Id", id)))));
            foreach (var message in (await CallAsync(body, ct, throwOnItemError: false)).Descendants(M + "GetItemResponseMessage"))
            {
                // One contact the server can't render (a system contact, say) fails inside EWS while the
                // service answers fine — that must not throw away the rest of the book.
                if (message.Attribute("ResponseClass")?.Value != "Success")
                {
                    // The failing code goes only to the trace; to the caller the item is simply
                    // missing from the result.
                    Diag.Trace.WriteLine("EWS GetItem: " + message.Element(M + "ResponseCode")?.Value);
                    continue;
                }
                // Only Contact elements directly under Items are taken as items, so a Contact
                // nested deeper in the response isn't read as one of its own.
                foreach (var c in message.Descendants(T + "Contact").Where(c => c.Parent?.Name == M + "Items"))
                {
                    var id = c.Element(T + "ItemId");
                    var serverId = id?.Attribute("Id")?.Value;
                    if (serverId is null) continue;
                    // ReadContact also returns the slot keys, which CardText pins onto the vCard's
                    // TEL and EMAIL properties.
                    var (data, phoneKeys, emailKeys) = ReadContact(c);
                    // The native XML stays with the row, so a save can read the stored contact back from it.
                    result.Add(new EwsContact(serverId, id?.Attribute("ChangeKey")?.Value, c,
                        CardText(data, phoneKeys, emailKeys)));
                }
            }
        }
        return result;
    }

    // -- Writing ------------------------------------------------------------------------------------------

    public string NewHref(AddressBookInfo book, string uid) => "new:" + uid;

    /// <summary>
    /// Returns a message explaining why the contact can't be saved in Exchange, or null when it
    /// can. The checks follow the slots that Fields and Assign fill, and the first problem found is
    /// the one reported.
    /// </summary>
    public string? CheckCanSave(ContactData contact)
    {
        if (contact.IsGroup) return "Contacts can't make groups in an Exchange account yet.";

        // Anything Exchange keeps under a slot too small for the contact, or under no slot, is refused here —
        // Assign would otherwise leave a value without a slot.
        var emails = NonBlank(contact.Emails);
        // Blank addresses don't count; only non-blank values take a slot.
        if (emails.Count > 3) return "Exchange keeps up to three email addresses for a contact.";
        var phones = NonBlank(contact.Phones);
        // A label with no phone slot at all, such as a plain fax or a custom label, has nowhere to
        // go.
        var lost = phones.FirstOrDefault(p => PhoneSlots(p.Label).Length == 0);
        if (lost is not null)
            return $"Exchange can't keep a phone number labelled “{lost.Label}”. Choose mobile, home, work, main, "
                + "a fax, pager or other.";
        // Phones are grouped by their first slot, so mobile and iPhone fall into one group; a
        // group larger than its label's slot count has no room. For three work numbers PhoneSlots
        // gives BusinessPhone and BusinessPhone2, and 3 > 2 gives the up-to-two message.
        var full = phones.GroupBy(p => PhoneSlots(p.Label)[0]).FirstOrDefault(g => g.Count() > PhoneSlots(g.First().Label).Length);
        if (full is not null)
        {
            // The wording follows the slot count: two slots give up to two, a fax or pager drops
            // the word phone, and any other single slot gets one phone number. A label of home fax
            // gives Exchange keeps one home fax number.
            string label = IsMobile(full.First().Label) ? "mobile" : full.First().Label.ToLowerInvariant();
            if (PhoneSlots(label).Length > 1) return $"Exchange keeps up to two {label} phone numbers for a contact.";
            if (!label.EndsWith("fax", StringComparison.Ordinal) && label != "pager") return $"Exchange keeps one {label} phone number for a contact.";
            return $"Exchange keeps one {label} number for a contact.";
        }
        // Empty addresses are ignored here and in Fields alike.
        var addresses = contact.Addresses.Where(a => !a.IsEmpty).ToList();
        var odd = addresses.FirstOrDefault(a => AddressKey(a.Label) is null);
        if (odd is not null)
            return $"Exchange keeps home, work and other addresses only. Change the label of the “{odd.Label}” address.";
        // Two addresses with the same key would need the same entry, and Fields writes only the
        // first, so the second is refused here.
        var twice = addresses.GroupBy(a => AddressKey(a.Label)!).FirstOrDefault(g => g.Count() > 1);
        if (twice is not null) return $"Exchange keeps one {twice.First().Label.ToLowerInvariant()} address for a contact.";
        if (NonBlank(contact.Urls).Count > 1) return "Exchange keeps one web address for a contact.";
        var related = NonBlank(contact.RelatedNames);
        // The label must be one of the four RelatedLabels, compared without regard to case.
        var lostRelation = related.FirstOrDefault(r => !RelatedLabels.Contains(r.Label, StringComparer.OrdinalIgnoreCase));
        if (lostRelation is not null)
            return "Exchange keeps only a spouse, children, an assistant and a manager among related names. "
                + $"Change or remove “{lostRelation.Label}”.";
        // Children may repeat because they are joined into one list; the other three fields each
        // hold a single name.
        foreach (var single in new[] { "spouse", "assistant", "manager" })
            if (related.Count(r => Is(r.Label, single)) > 1) return $"Exchange keeps one {single} for a contact.";
        if (NonBlank(contact.InstantMessages).Count > 3)
            return "Exchange keeps up to three instant messaging addresses for a contact.";
        if (NonBlank(contact.SocialProfiles).Count > 0)
            return "Exchange doesn't keep social profiles. Remove them to save the contact in this account.";

        // Exchange keeps a birthday and an anniversary — and each of them needs its year.
        var lostDate = contact.Dates.FirstOrDefault(d => !Is(d.Label, "anniversary"));
        // Any date not labelled anniversary has no field; the birthday is its own property and
        // isn't part of Dates.
        if (lostDate is not null) return $"Exchange keeps a birthday and an anniversary only. Change or remove the “{lostDate.Label}” date.";
        // By now every date is an anniversary, and WeddingAnniversary holds only one.
        if (contact.Dates.Count > 1) return "Exchange keeps one anniversary for a contact.";
        // Fields sends a birthday only when it has a year, and DateXml parses a full yyyy-MM-dd.
        if (contact.Birthday is { Year: null })
            return "Exchange needs the year of a birthday. Add the year, or remove the birthday.";
        if (contact.Dates.Any(d => d.Date.Year is null))
            return "Exchange needs the year of an anniversary. Add the year, or remove the anniversary.";
        return null;
    }

    /// <summary>
    /// Saves one vCard to the book's folder and returns the card as the server now holds it, with
    /// the new ChangeKey as its ETag. The steps run in order: validate, build the before and after
    /// field maps, create or update the item, replace the photo attachment if it changed, then read
    /// the item back and rebuild the vCard from it.
    /// </summary>
    public async Task<SavedCard> PutAsync(AddressBookInfo book, string href, string vcf, string? etag, bool isNew,
        CancellationToken ct)
    {
        var next = ContactReader.Read(VCardParser.ParseOne(vcf));
        var problem = CheckCanSave(next);
        // The vCard is parsed and checked before any request, so a contact Exchange can't hold
        // fails without touching the server.
        if (problem is not null) throw new AppException(problem);

        // An href from NewHref means the item has never been created on the server, whatever isNew
        // says.
        isNew |= href.StartsWith("new:", StringComparison.Ordinal);
        // A card made here after the stored sync state is reported by no later sync if another
        // client deletes it first, so the next sync replays the folder from nothing.
        if (isNew) book.CTag = null;
        // The stored card is the baseline for the diff. An href not found in the book gives no
        // baseline, so every field is sent as new and nothing is deleted.
        var stored = isNew ? null : book.Cards.FirstOrDefault(c => c.Href == href);
        var oldCard = stored is null ? null : VCardParser.ParseOne(stored.Vcf);
        var old = oldCard is null ? null : ContactReader.Read(oldCard);
        // Only what differs from the card the contact came from is sent.
        var before = oldCard is null ? new Dictionary<Field, string>() : Fields(old!, null, oldCard);
        var after = Fields(next, before);

        string id;
        if (isNew)
        {
            // A create sends the whole contact in schema order, and the new item's id becomes the
            // href.
            var created = (await CallAsync(new X.XElement(M + "CreateItem",
                    new X.XElement(M + "SavedItemFolderId", new X.XElement(T + "FolderId", new X.XAttribute("Id", book.Id))),
                    new X.XElement(M + "Items", ContactXml(after))), ct))
                .Descendants(T + "ItemId").FirstOrDefault()?.Attribute("Id")?.Value;
            id = created ?? throw new AppException("Exchange didn't say where it saved the contact.");
        }
        else
        {
            id = href;
            // An update sends only the differing fields. When nothing differs, no request is made
            // and the read-back below still returns the current ChangeKey.
            var updates = UpdatesXml(before, after);
            if (updates.Count > 0)
            {
                // A ChangeKey passed in wins over the stored one. The conflict codes Translate
                // knows come back as an AppException with IsConflict set.
                var changeKey = etag ?? stored?.ETag;
                await CallAsync(new X.XElement(M + "UpdateItem", new X.XAttribute("ConflictResolution", "AutoResolve"),
                    new X.XElement(M + "ItemChanges", new X.XElement(T + "ItemChange",
                        new X.XElement(T + "ItemId", new X.XAttribute("Id", id),
                            changeKey is null ? null : new X.XAttribute("ChangeKey", changeKey)),
                        new X.XElement(T + "Updates", updates)))), ct);
            }
        }

        // The photo is an attachment: replace it only when it changed.
        var photoChanged = !SamePhoto(old?.Photo, next.Photo);
        // SamePhoto treats null and empty alike, so gaining or losing a photo counts as a change,
        // while identical bytes do not.
        if (photoChanged)
        {
            // Every attachment flagged as the contact photo is deleted before a new one is added;
            // a newly created item has none to delete.
            if (!isNew)
                foreach (var attachment in await PhotoAttachmentsAsync(id, ct))
                    await CallAsync(new X.XElement(M + "DeleteAttachment", new X.XElement(M + "AttachmentIds",
                        new X.XElement(T + "AttachmentId", new X.XAttribute("Id", attachment)))), ct);
            // A missing or empty photo only removes the old one. A non-empty photo is uploaded as
            // base64 with its media type, or image/jpeg when none is set.
            if (next.Photo is { Length: > 0 } photo)
                await CallAsync(new X.XElement(M + "CreateAttachment",
                    new X.XElement(M + "ParentItemId", new X.XAttribute("Id", id)),
                    new X.XElement(M + "Attachments", new X.XElement(T + "FileAttachment",
                        new X.XElement(T + "Name", "ContactPicture.jpg"),
                        new X.XElement(T + "ContentType", next.PhotoType ?? "image/jpeg"),
                        new X.XElement(T + "IsContactPhoto", "true"),
                        new X.XElement(T + "Content", Convert.ToBase64String(photo))))), ct);
        }

        // The item is read back so that the returned vCard and ChangeKey reflect what Exchange
        // actually stored.
        var saved = (await GetContactsAsync([id], ct)).FirstOrDefault()
            ?? throw new AppException("Exchange saved the contact but couldn't read it back.");
        var (data, phoneKeys, emailKeys) = ReadContact(saved.Xml);
        // The read-back carries HasPicture but no photo bytes, so the photo is added here: the one
        // just saved, or, when the photo wasn't touched and the item has a picture, the bytes
        // fetched from its attachment. A removed photo leaves the card without one.
        if (next.Photo is { Length: > 0 })
        {
            data.Photo = next.Photo;
            data.PhotoType = next.PhotoType ?? "image/jpeg";
        }
        else if (!photoChanged && saved.Xml.Element(T + "HasPicture")?.Value == "true"
                 && await GetPhotoAsync(id, ct) is { } kept)
        {
            data.Photo = kept.Data;
            data.PhotoType = kept.MediaType;
        }
        return new SavedCard(id, saved.ChangeKey, CardText(data, phoneKeys, emailKeys));
    }

    /// <summary>
    /// A new: href was never created on the server, so there is nothing to delete. Otherwise the
    /// item is moved to Deleted Items, and an item that is already missing counts as deleted.
    /// </summary>
    public async Task DeleteAsync(AddressBookInfo book, string href, string? etag, CancellationToken ct)
    {
        if (href.StartsWith("new:", StringComparison.Ordinal)) return;
        try
        {
            await CallAsync(new X.XElement(M + "DeleteItem", new X.XAttribute("DeleteType", "MoveToDeletedItems"),
                new X.XElement(M + "ItemIds", new X.XElement(T + "ItemId", new X.XAttribute("Id", href)))), ct);
        }
        catch (AppException ex) when (ex.IsNotFound)
        {
            // Already gone.
        }
    }

    // -- Books --------------------------------------------------------------------------------------------

    public string? CheckCanCreateBooks() => null;

    /// <summary>
    /// The default folder can't be renamed or deleted, and a read-only folder can't be changed; the
    /// delete flag doesn't change the answer.
    /// </summary>
    public string? CheckCanChangeBook(AddressBookInfo book, bool delete)
    {
        if (book.IsDefault) return BookRules.MainFolder;
        return book.ReadOnly ? BookRules.ReadOnly : null;
    }

    /// <summary>
    /// New books are created directly under the mailbox's contacts folder. The returned book has no
    /// cards and no CTag, so the next sync reads it in full.
    /// </summary>
    public async Task<AddressBookInfo> CreateBookAsync(string name, CancellationToken ct)
    {
        var id = (await CallAsync(new X.XElement(M + "CreateFolder",
                new X.XElement(M + "ParentFolderId", new X.XElement(T + "DistinguishedFolderId", new X.XAttribute("Id", "contacts"))),
                new X.XElement(M + "Folders", new X.XElement(T + "ContactsFolder",
                    new X.XElement(T + "FolderClass", "IPF.Contact"),
                    new X.XElement(T + "DisplayName", name)))), ct))
            .Descendants(T + "FolderId").FirstOrDefault()?.Attribute("Id")?.Value
            ?? throw new AppException("Exchange didn't say where it made the address book. Refresh to see it.");
        return new AddressBookInfo { Id = id, Name = name };
    }

    /// <summary>
    /// Only the display name is changed; the folder keeps its id, so the book and its sync state
    /// stay valid.
    /// </summary>
    public Task RenameBookAsync(AddressBookInfo book, string name, CancellationToken ct)
        => CallAsync(new X.XElement(M + "UpdateFolder", new X.XElement(M + "FolderChanges", new X.XElement(T + "FolderChange",
            new X.XElement(T + "FolderId", new X.XAttribute("Id", book.Id)),
            new X.XElement(T + "Updates", new X.XElement(T + "SetFolderField",
                new X.XElement(T + "FieldURI", new X.XAttribute("FieldURI", "folder:DisplayName")),
                new X.XElement(T + "ContactsFolder", new X.XElement(T + "DisplayName", name))))))), ct);

    /// <summary>
    /// The folder is moved to Deleted Items, where ListFoldersAsync no longer lists it; a folder
    /// that is already missing counts as deleted.
    /// </summary>
    public async Task DeleteBookAsync(AddressBookInfo book, CancellationToken ct)
    {
        try
        {
            await CallAsync(new X.XElement(M + "DeleteFolder", new X.XAttribute("DeleteType", "MoveToDeletedItems"),
                new X.XElement(M + "FolderIds", new X.XElement(T + "FolderId", new X.XAttribute("Id", book.Id)))), ct);
        }
        catch (AppException ex) when (ex.IsNotFound)
        {
            // Already gone.
        }
    }

    // -- Photos -------------------------------------------------------------------------------------------

    public Task<ContactPhoto?> GetPhotoAsync(AddressBookInfo book, string href, CancellationToken ct)
        => href.StartsWith("new:", StringComparison.Ordinal)
            ? Task.FromResult<ContactPhoto?>(null)
            : GetPhotoAsync(href, ct);

    /// <summary>
    /// Fetches the first attachment flagged as the contact photo. A missing item, no such
    /// attachment, empty content or content that isn't base64 all give null rather than an error,
    /// and a content type outside image/ becomes image/jpeg.
    /// </summary>
    private async Task<ContactPhoto?> GetPhotoAsync(string id, CancellationToken ct)
    {
        string? attachmentId;
        try { attachmentId = (await PhotoAttachmentsAsync(id, ct)).FirstOrDefault(); }
        catch (AppException ex) when (ex.IsNotFound) { return null; }
        if (attachmentId is null) return null;

        var file = (await CallAsync(new X.XElement(M + "GetAttachment", new X.XElement(M + "AttachmentIds",
                new X.XElement(T + "AttachmentId", new X.XAttribute("Id", attachmentId)))), ct))
            .Descendants(T + "FileAttachment").FirstOrDefault();
        var content = file?.Element(T + "Content")?.Value;
        if (string.IsNullOrEmpty(content)) return null;
        try
        {
            var type = file!.Element(T + "ContentType")?.Value;
            return new ContactPhoto(Convert.FromBase64String(content),
                type is { Length: > 0 } && type.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ? type : "image/jpeg");
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// The ids of the item's attachments whose IsContactPhoto is true; attachments without an id
    /// are dropped.
    /// </summary>
    private async Task<List<string>> PhotoAttachmentsAsync(string id, CancellationToken ct)
        => (await CallAsync(new X.XElement(M + "GetItem",
                new X.XElement(M + "ItemShape", new X.XElement(T + "BaseShape", "IdOnly"),
                    new X.XElement(T + "AdditionalProperties",
                        new X.XElement(T + "FieldURI", new X.XAttribute("FieldURI", "item:Attachments")),
                        new X.XElement(T + "FieldURI", new X.XAttribute("FieldURI", "contacts:HasPicture")))),
                new X.XElement(M + "ItemIds", new X.XElement(T + "ItemId", new X.XAttribute("Id", id)))), ct))
            .Descendants(T + "FileAttachment")
            .Where(a => a.Element(T + "IsContactPhoto")?.Value == "true")
            .Select(a => a.Element(T + "AttachmentId")?.Attribute("Id")?.Value)
            .OfType<string>()
            .ToList();

    /// <summary>
    /// Null and zero length both mean no photo. Two of those are the same, one empty and one not
    /// differ, and two non-empty arrays are compared byte by byte.
    /// </summary>
    private static bool SamePhoto(byte[]? a, byte[]? b)
        => a is { Length: > 0 } ? b is { Length: > 0 } && a.AsSpan().SequenceEqual(b) : b is not { Length: > 0 };

    // -- Field helpers ------------------------------------------------------------------------------------

    private static X.XElement ExtendedUri(string field) => field switch
    {
        PrefixField => new X.XElement(T + "ExtendedFieldURI",
            new X.XAttribute("PropertyTag", "0x3A45"), new X.XAttribute("PropertyType", "String")),
        PhoneticFirstField => new X.XElement(T + "ExtendedFieldURI",
            new X.XAttribute("DistinguishedPropertySetId", "Address"), new X.XAttribute("PropertyId", 32812),
            new X.XAttribute("PropertyType", "String")),
        _ => new X.XElement(T + "ExtendedFieldURI",
            new X.XAttribute("DistinguishedPropertySetId", "Address"), new X.XAttribute("PropertyId", 32813),
            new X.XAttribute("PropertyType", "String"))
    };

    /// <summary>Which of the extended fields an <c>ExtendedFieldURI</c> the server sent back stands for.</summary>
    private static string? ExtendedField(X.XElement uri)
    {
        // The Prefix tag is accepted in hex or as the same number written in decimal (0x3A45 is
        // 14917). Any other tag, or a property outside the Address set, is not one of these
        // fields.
        var tag = uri.Attribute("PropertyTag")?.Value;
        if (tag is not null && (tag.Equals("0x3A45", StringComparison.OrdinalIgnoreCase) || tag == "14917"))
            return PrefixField;
        if (uri.Attribute("DistinguishedPropertySetId")?.Value != "Address") return null;
        // The phonetic parts are told apart by PropertyId, using the same ids that ExtendedUri
        // writes.
        return uri.Attribute("PropertyId")?.Value switch
        {
            "32812" => PhoneticFirstField,
            "32813" => PhoneticLastField,
            _ => null
        };
    }

    // An instant messaging address is kept as "service:address".
    private static string ImText(LabeledValue im)
    {
        // A blank or IM label writes the bare address; any other label becomes a lower-case
        // prefix. A label of XMPP with value abc gives xmpp:abc, which ImLabel reads back as XMPP
        // and abc.
        var service = im.Label.Trim();
        return service.Length == 0 || Is(service, "IM")
            ? im.Value.Trim()
            : service.ToLowerInvariant() + ":" + im.Value.Trim();
    }

    /// <summary>
    /// All the slots a label may use, in PhoneKeys order. iPhone counts as mobile, matching ignores
    /// case and surrounding spaces, and an unknown label gets an empty array; home gives HomePhone,
    /// then HomePhone2.
    /// </summary>
    private static string[] PhoneSlots(string label)
    {
        if (IsMobile(label)) label = "mobile";
        return PhoneKeys.Where(k => Is(k.Label, label)).Select(k => k.Key).ToArray();
    }

    /// <summary>
    /// Null when the label is none of the three address labels, because the default tuple's Key is
    /// null.
    /// </summary>
    private static string? AddressKey(string label) => AddressKeys.FirstOrDefault(k => Is(k.Label, label)).Key;

    private static bool IsMobile(string label) => Is(label, "mobile") || Is(label, "iPhone");

    /// <summary>
    /// Only `label` is trimmed, and the comparison ignores case. `builtIn` is always one of this class's own
    /// labels.
    /// </summary>
    private static bool Is(string label, string builtIn) => string.Equals(label.Trim(), builtIn, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keeps the values whose text isn't blank, as a new list that callers can count and index.
    /// </summary>
    private static List<LabeledValue> NonBlank(IEnumerable<LabeledValue> values)
        => values.Where(v => v.Value.Trim().Length > 0).ToList();

    // `old` holds the fields of the card the contact came from: a value the user left untouched goes back
    // into its own slot, and a changed value prefers a slot the contact already had before taking a free one.
    //
    // `card` pins: each TEL and EMAIL of the previous card carries the slot it was read from (X-EWS-KEY),
    // and a value at that position keeps that slot whatever its label says now.
    internal static Dictionary<Field, string> Fields(ContactData c, Dictionary<Field, string>? old = null,
                                                         VCardDocument? card = null)
    {
        // The map is keyed by URI and, for slotted values, by slot. Set leaves out blank values,
        // so an absent key means no value, and that is what lets UpdatesXml turn a missing key
        // into a delete.
        var map = new Dictionary<Field, string>();
        var company = c.Company.Trim();
        // DisplayName: the company for a company contact, else the full name, the company, the nickname or
        // the first email address.
        string display = c.IsCompany && company.Length > 0 ? company
            : c.FullName is { Length: > 0 } fullName ? fullName
            : company.Length > 0 ? company
            : c.Nickname.Trim().Length > 0 ? c.Nickname.Trim()
            : NonBlank(c.Emails).FirstOrDefault()?.Value ?? "";
        // First and middle names joined by single spaces, with blank parts skipped.
        var givenNames = string.Join(' ', new[] { c.FirstName, c.MiddleName }
            .Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
        // FileAs is the company for a company contact, else "Last, Given", else whichever part
        // exists, else the display name. Jane, Q and Doe give "Doe, Jane Q"; a company contact
        // Acme gives Acme for both FileAs and DisplayName, which is how ReadContact recognises it
        // again.
        string fileAs = c.IsCompany && company.Length > 0 ? company
            : c.LastName.Trim().Length > 0 && givenNames.Length > 0 ? c.LastName.Trim() + ", " + givenNames
            : c.LastName.Trim().Length > 0 ? c.LastName.Trim() : givenNames.Length > 0 ? givenNames : display;
        Set("contacts:FileAs", fileAs);
        Set("contacts:DisplayName", display);
        Set("contacts:GivenName", c.FirstName);
        Set("contacts:MiddleName", c.MiddleName);
        Set("contacts:Surname", c.LastName);
        Set("contacts:Generation", c.Suffix);
        Set("contacts:Nickname", c.Nickname);
        Set("contacts:CompanyName", c.Company);
        Set("contacts:Department", c.Department);
        Set("contacts:JobTitle", c.JobTitle);
        Set(PrefixField, c.Prefix);
        Set(PhoneticFirstField, c.PhoneticFirstName);
        Set(PhoneticLastField, c.PhoneticLastName);
        // Line endings are normalised and trailing space trimmed, as in ReadContact, so an
        // unchanged note compares equal in the next diff.
        var note = c.Note.Replace("\r\n", "\n").TrimEnd();
        if (note.Length > 0) map[new Field(BodyField)] = note;

        var emails = NonBlank(c.Emails);
        // An email may take any of the three slots whatever its label; the pins come from the
        // stored card and the slot history from old.
        var emailKeys = Assign(emails, _ => EmailKeys, Pinned(card, "EMAIL"), Entries(old, EmailField));
        for (int i = 0; i < emails.Count; i++)
            if (emailKeys[i] is { } key) Set(EmailField, emails[i].Value, key);
        var phones = NonBlank(c.Phones);
        // A phone may use only the slots its label allows. A value Assign couldn't place gets null
        // and is left out.
        var phoneKeys = Assign(phones, PhoneSlots, Pinned(card, "TEL"), Entries(old, PhoneField));
        for (int i = 0; i < phones.Count; i++)
            if (phoneKeys[i] is { } key) Set(PhoneField, phones[i].Value, key);

        foreach (var a in c.Addresses.Where(a => !a.IsEmpty))
        {
            var key = AddressKey(a.Label);
            // Only the first address for each slot is written; a later one with the same key is
            // skipped.
            if (key is null || map.Keys.Any(f => f.Index == key && f.Uri.StartsWith(AddressField, StringComparison.Ordinal))) continue;
            Set(AddressField + "Street", a.Street.Replace("\r\n", "\n"), key);
            Set(AddressField + "City", a.City, key);
            Set(AddressField + "State", a.Region, key);
            Set(AddressField + "CountryOrRegion", a.Country, key);
            Set(AddressField + "PostalCode", a.PostalCode, key);
        }
        // Exchange holds one web address (BusinessHomePage); the rest of the vCard's have nowhere to go.
        Set("contacts:BusinessHomePage", NonBlank(c.Urls).FirstOrDefault()?.Value);
        // A birthday without a year is left out; CheckCanSave refuses one before a save.
        if (c.Birthday is { Year: not null }) Set("contacts:Birthday", c.Birthday.ToVCard4());
        var anniversary = c.Dates.FirstOrDefault(d => Is(d.Label, "anniversary"));
        if (anniversary is not null) Set("contacts:WeddingAnniversary", anniversary.Date.ToVCard4());
        var related = NonBlank(c.RelatedNames);
        Set("contacts:SpouseName", related.FirstOrDefault(r => Is(r.Label, "spouse"))?.Value);
        Set("contacts:AssistantName", related.FirstOrDefault(r => Is(r.Label, "assistant"))?.Value);
        Set("contacts:Manager", related.FirstOrDefault(r => Is(r.Label, "manager"))?.Value);
        // Children become one newline-joined value, which ValueXml splits back into String
        // elements. With no children the empty text is dropped by Set.
        Set("contacts:Children", string.Join('\n', related.Where(r => Is(r.Label, "child")).Select(r => r.Value.Trim())));
        var ims = NonBlank(c.InstantMessages);
        // IM slots get no pins from the card; only the old values guide them.
        var imKeys = Assign(ims, _ => ImKeys, null, Entries(old, ImField));
        for (int i = 0; i < ims.Count; i++)
            if (imKeys[i] is { } key) Set(ImField, ImText(ims[i]), key);
        return map;

        // Trims the value and drops it when null or blank; an index makes the entry a slotted
        // field.
        void Set(string uri, string? value, string? index = null)
        {
            var text = value?.Trim();
            if (!string.IsNullOrEmpty(text)) map[new Field(uri, index)] = text;
        }
    }

    /// <summary>The slot each non-blank <paramref name="name"/> property of <paramref name="card"/> was read from, in card order.</summary>
    static List<string?>? Pinned(VCardDocument? card, string name)
        => card?.All(name).Where(p => p.Text.Trim().Length > 0).Select(p => p.Param(KeyParam)).ToList();

    /// <summary>Where each of the contact's labelled values already sits, slot → value.</summary>
    static Dictionary<string, string> Entries(Dictionary<Field, string>? map, string uri)
        => map?.Where(f => f.Key.Uri == uri && f.Key.Index is not null).ToDictionary(f => f.Key.Index!, f => f.Value)
           ?? new Dictionary<string, string>();

    /// <summary>
    /// Gives each value a slot key, or null, in four passes of falling priority. Each pass takes a
    /// slot only if it is free and allowed by the value's label: first the pinned slot, then a slot
    /// still holding the same text, then any slot the contact already used, then the first free
    /// one. Home 111 and home 555, with old HomePhone 222 and HomePhone2 555, give 555 HomePhone2
    /// in the second pass and 111 HomePhone in the third.
    /// </summary>
    static List<string?> Assign(IReadOnlyList<LabeledValue> values, Func<string, string[]> slots,
        IReadOnlyList<string?>? pinned, Dictionary<string, string> old)
    {
        var result = new string?[values.Count];
        // Slots already handed out; every pass checks this set, so no two values share a slot.
        var taken = new HashSet<string>();
        bool Take(int i, string? key)
        {
            if (key is null || taken.Contains(key) || !slots(values[i].Label).Contains(key)) return false;
            result[i] = key;
            taken.Add(key);
            return true;
        }
        // A value pinned to the slot it was read from goes back there.
        if (pinned is not null)
            for (int i = 0; i < values.Count && i < pinned.Count; i++) Take(i, pinned[i]);
        // A value that still sits unchanged in one of its slots keeps that slot.
        for (int i = 0; i < values.Count; i++)
            if (result[i] is null && slots(values[i].Label).Any(k =>
                    old.TryGetValue(k, out var kept) && kept == values[i].Value.Trim() && Take(i, k)))
                continue;
        // A changed value takes a slot the contact already had, so nothing moves for nothing.
        for (int i = 0; i < values.Count; i++)
            if (result[i] is null && slots(values[i].Label).Any(k => old.ContainsKey(k) && Take(i, k))) continue;
        // Anything left takes the first free slot its label allows.
        for (int i = 0; i < values.Count; i++)
            if (result[i] is null && slots(values[i].Label).Any(k => Take(i, k))) continue;
        // Values left after the allowed slots are used up stay null.
        return [.. result];
    }

    /// <summary>
    /// The changes that turn <paramref name="old"/> into <paramref name="next"/>: a field set for every
    /// value that's new or different, and a field deleted for every one that's gone.
    /// </summary>
    internal static List<X.XElement> UpdatesXml(Dictionary<Field, string> old, Dictionary<Field, string> next)
    {
        // A field that is new or changed becomes a SetItemField carrying its value inside a
        // Contact element; an unchanged field is skipped.
        var updates = new List<X.XElement>();
        foreach (var (key, value) in next)
        {
            if (old.TryGetValue(key, out var was) && was == value) continue;
            updates.Add(new X.XElement(T + "SetItemField", PathXml(key),
                new X.XElement(T + "Contact", ValueXml(key, value))));
        }
        // The body is emptied rather than deleted.
        updates.AddRange(old.Keys.Where(f => !next.ContainsKey(f)).Select(f => f.Uri == BodyField
            ? new X.XElement(T + "SetItemField", PathXml(f), new X.XElement(T + "Contact", ValueXml(f, "")))
            : new X.XElement(T + "DeleteItemField", PathXml(f))));
        return updates;
    }

    /// <summary>
    /// Named fields use FieldURI, slotted ones use IndexedFieldURI with the slot as FieldIndex, and
    /// ext: fields use the ExtendedFieldURI that ExtendedUri builds.
    /// </summary>
    static X.XElement PathXml(Field f) => !f.Uri.StartsWith("ext:", StringComparison.Ordinal)
        ? (f.Index is null ? new X.XElement(T + "FieldURI", new X.XAttribute("FieldURI", f.Uri))
                           : new X.XElement(T + "IndexedFieldURI", new X.XAttribute("FieldURI", f.Uri),
                               new X.XAttribute("FieldIndex", f.Index)))
        : ExtendedUri(f.Uri);

    /// <summary>
    /// The element for one field, shaped as a child of Contact. A slotted value becomes a
    /// dictionary with one entry, so an update touches only that slot.
    /// </summary>
    static X.XElement ValueXml(Field f, string value)
    {
        if (f.Uri.StartsWith("ext:", StringComparison.Ordinal))
            return new X.XElement(T + "ExtendedProperty", ExtendedUri(f.Uri), new X.XElement(T + "Value", value));
        // contacts:PhysicalAddress:City with index Home becomes PhysicalAddresses, then an Entry
        // with Key Home, then City.
        if (f.Uri.StartsWith(AddressField, StringComparison.Ordinal))
            return new X.XElement(T + "PhysicalAddresses", new X.XElement(T + "Entry",
                new X.XAttribute("Key", f.Index!), new X.XElement(T + f.Uri[AddressField.Length..], value)));
        // Dates are written as UTC dateTimes by DateXml. Any other field uses the part after the
        // first colon as its element name, so contacts:JobTitle writes JobTitle.
        return f.Uri switch
        {
            BodyField => new X.XElement(T + "Body", new X.XAttribute("BodyType", "Text"), value),
            EmailField => new X.XElement(T + "EmailAddresses", new X.XElement(T + "Entry", new X.XAttribute("Key", f.Index!), value)),
            PhoneField => new X.XElement(T + "PhoneNumbers", new X.XElement(T + "Entry", new X.XAttribute("Key", f.Index!), value)),
            ImField => new X.XElement(T + "ImAddresses", new X.XElement(T + "Entry", new X.XAttribute("Key", f.Index!), value)),
            "contacts:Children" => new X.XElement(T + "Children", value.Split('\n').Select(s => new X.XElement(T + "String", s))),
            "contacts:Birthday" or "contacts:WeddingAnniversary" =>
                new X.XElement(T + f.Uri["contacts:".Length..], DateXml(value)),
            _ => new X.XElement(T + f.Uri[(f.Uri.IndexOf(':') + 1)..], value)
        };
    }

    /// <summary>
    /// The complete <c>Contact</c> for a create: the body, the extended properties, then the contact's own
    /// fields in schema order.
    /// </summary>
    internal static X.XElement ContactXml(Dictionary<Field, string> fields)
    {
        // The body and the extended properties go in before the contact's own fields. Dictionary
        // returns null for an empty group and Add ignores null, so an empty group leaves no
        // element.
        var contact = new X.XElement(T + "Contact");
        if (fields.TryGetValue(new Field(BodyField), out var body)) contact.Add(ValueXml(new Field(BodyField), body));
        foreach (var ext in new[] { PrefixField, PhoneticFirstField, PhoneticLastField })
            if (fields.TryGetValue(new Field(ext), out var extValue)) contact.Add(ValueXml(new Field(ext), extValue));
        foreach (var key in ContactOrder)
        {
            switch (key)
            {
            case "EmailAddresses":
                // Entries follow the order of the slot tables, not the order in which the values
                // were assigned.
                contact.Add(Dictionary("EmailAddresses", EmailKeys.Where(k => fields.ContainsKey(new Field(EmailField, k)))
                    .Select(k => new X.XElement(T + "Entry", new X.XAttribute("Key", k), fields[new Field(EmailField, k)]))));
                break;
            case "PhoneNumbers":
                contact.Add(Dictionary("PhoneNumbers", PhoneKeys.Where(k => fields.ContainsKey(new Field(PhoneField, k.Key)))
                    .Select(k => new X.XElement(T + "Entry", new X.XAttribute("Key", k.Key), fields[new Field(PhoneField, k.Key)]))));
                break;
            case "ImAddresses":
                contact.Add(Dictionary("ImAddresses", ImKeys.Where(k => fields.ContainsKey(new Field(ImField, k)))
                    .Select(k => new X.XElement(T + "Entry", new X.XAttribute("Key", k), fields[new Field(ImField, k)]))));
                break;
            case "PhysicalAddresses":
                contact.Add(Dictionary("PhysicalAddresses", AddressKeys.Select(k => k.Key)
                    .Where(k => AddressParts.Any(p => fields.ContainsKey(new Field(AddressField + p, k))))
                    .Select(k => new X.XElement(T + "Entry", new X.XAttribute("Key", k),
                        AddressParts.Where(p => fields.ContainsKey(new Field(AddressField + p, k)))
                            .Select(p => new X.XElement(T + p, fields[new Field(AddressField + p, k)]))))));
                break;
            default:
                var uri = "contacts:" + key;
                if (fields.TryGetValue(new Field(uri), out var value)) contact.Add(ValueXml(new Field(uri), value));
                break;
            }
        }
        return contact;
    }

    /// <summary>
    /// Null when there are no entries, so callers can pass the result straight to Add.
    /// </summary>
    private static X.XElement? Dictionary(string name, IEnumerable<X.XElement> entries)
    {
        var list = entries.ToList();
        return list.Count == 0 ? null : new X.XElement(T + name, list);
    }

    /// <summary>
    /// Reads a <c>Contact</c> element, with the slot keys of the phone numbers and email addresses it holds,
    /// in the order they appear on the contact.
    /// </summary>
    internal static (ContactData Data, List<string> PhoneKeys, List<string> EmailKeys) ReadContact(X.XElement x)
    {
        // Extended properties, by the field each one stands for.
        var extended = x.Elements(T + "ExtendedProperty")
            .Select(p => (Field: p.Element(T + "ExtendedFieldURI") is { } uri ? ExtendedField(uri) : null,
                          Value: p.Element(T + "Value")?.Value.Trim() ?? ""))
            .Where(p => p.Field is not null)
            .GroupBy(p => p.Field!)
            .ToDictionary(g => g.Key, g => g.First().Value);
        // The trimmed text of a child element, or empty when it is absent.
        string Prop(string name) => x.Element(T + name)?.Value.Trim() ?? "";
        // Slot to value for a dictionary element. Entries without a Key or with blank text are
        // skipped, and a repeated key keeps its first value.
        Dictionary<string, string> Indexed(string name) => (x.Element(T + name)?.Elements(T + "Entry") ?? [])
            .Select(e => (Key: e.Attribute("Key")?.Value, Value: e.Value.Trim()))
            .Where(e => e.Key is not null && e.Value.Length > 0)
            .GroupBy(e => e.Key!)
            .ToDictionary(g => g.Key, g => g.First().Value);

        // Phonetic names prefer the extended property and fall back to a child element of the same
        // name.
        var data = new ContactData
        {
            Uid = x.Element(T + "ItemId")?.Attribute("Id")?.Value ?? "",
            Prefix = extended.GetValueOrDefault(PrefixField) ?? "",
            FirstName = Prop("GivenName"),
            MiddleName = Prop("MiddleName"),
            LastName = Prop("Surname"),
            Suffix = Prop("Generation"),
            Nickname = Prop("Nickname"),
            PhoneticFirstName = extended.GetValueOrDefault(PhoneticFirstField) is { Length: > 0 } first ? first : Prop("PhoneticFirstName"),
            PhoneticLastName = extended.GetValueOrDefault(PhoneticLastField) is { Length: > 0 } last ? last : Prop("PhoneticLastName"),
            Company = Prop("CompanyName"),
            Department = Prop("Department"),
            JobTitle = Prop("JobTitle"),
            Note = (x.Element(T + "Body")?.Value ?? "").Replace("\r\n", "\n").TrimEnd()
        };
        // Exchange stores no explicit company flag: a company contact is recognised by FileAs == Company.
        data.IsCompany = data.Company.Length > 0 && data.HasPersonName
                       && Prop("FileAs") == data.Company;
        // A contact with neither a person name nor a company shows its DisplayName as the first
        // name, so it isn't nameless in the app.
        if (!data.HasPersonName && data.Company.Length == 0 && Prop("DisplayName") is { Length: > 0 } display)
            data.FirstName = display;

        // Exchange stores up to three email addresses and one number per phone slot; the slot keys travel
        // with the card, so the next save puts every value back in the slot it came from.
        var emails = Indexed("EmailAddresses");
        // Emails read back labelled other because the slots carry no label. Their keys are kept in
        // the same order for CardText.
        var emailEntries = EmailKeys.Where(emails.ContainsKey).ToList();
        data.Emails = [.. emailEntries.Select(k => new LabeledValue("other", emails[k]))];
        var phones = Indexed("PhoneNumbers");
        // Phones come out in PhoneKeys order, each with its slot's label, so both home slots read
        // back as home.
        var phoneEntries = PhoneKeys.Where(k => phones.ContainsKey(k.Key)).ToList();
        data.Phones = [.. phoneEntries.Select(k => new LabeledValue(k.Label, phones[k.Key]))];
        foreach (var (key, label) in AddressKeys)
        {
            // Addresses are read in home, work, other order, and an entry whose parts are all
            // blank is dropped.
            var entry = x.Element(T + "PhysicalAddresses")?.Elements(T + "Entry")
                .FirstOrDefault(e => e.Attribute("Key")?.Value == key);
            string Part(string name) => entry?.Element(T + name)?.Value.Replace("\r\n", "\n").Trim() ?? "";
            if (entry is null) continue;
            var a = new PostalAddress(label, Part("Street"), Part("City"), Part("State"), Part("PostalCode"), Part("CountryOrRegion"));
            if (!a.IsEmpty) data.Addresses.Add(a);
        }
        // The single BusinessHomePage comes back labelled homepage.
        var homepage = Prop("BusinessHomePage");
        if (homepage.Length > 0) data.Urls.Add(new LabeledValue("homepage", homepage));

        var birthday = x.Element(T + "Birthday")?.Value.Trim();
        data.Birthday = ReadDate(birthday);
        var anniversary = x.Element(T + "WeddingAnniversary")?.Value.Trim();
        var anniversaryDate = ReadDate(anniversary);
        if (anniversaryDate is not null) data.Dates.Add(new LabeledDate("anniversary", anniversaryDate));

        var spouse = Prop("SpouseName");
        if (spouse.Length > 0) data.RelatedNames.Add(new LabeledValue("spouse", spouse));
        foreach (var child in x.Element(T + "Children")?.Elements(T + "String") ?? [])
        {
            var name = child.Value.Trim();
            if (name.Length > 0) data.RelatedNames.Add(new LabeledValue("child", name));
        }
        var assistant = Prop("AssistantName");
        if (assistant.Length > 0) data.RelatedNames.Add(new LabeledValue("assistant", assistant));
        var boss = Prop("Manager");
        if (boss.Length > 0) data.RelatedNames.Add(new LabeledValue("manager", boss));
        // IM addresses are ordered by slot key, ImAddress1 first, and ImLabel splits each back
        // into service and address.
        data.InstantMessages = [.. Indexed("ImAddresses")
            .OrderBy(e => e.Key, StringComparer.Ordinal)
            .Select(e => ImLabel(e.Value))];

        // The key lists line up index by index with data.Phones and data.Emails.
        return (data, [.. phoneEntries.Select(k => k.Key)], emailEntries);

        static LabeledValue ImLabel(string text)
        {
            // "service:address"; a colon after an '@' belongs to the address, not a service.
            int colon = text.IndexOf(':'), at = text.IndexOf('@');
            // A colon before any @ separates the service, upper-cased, from the address; otherwise
            // the whole text is an address labelled IM.
            return colon > 0 && (at < 0 || colon < at)
                ? new LabeledValue(text[..colon].ToUpperInvariant(), text[(colon + 1)..])
                : new LabeledValue("IM", text);
        }
    }

    /// <summary>
    /// The contact as a vCard, with each TEL and EMAIL tagged with the slot it was read from.
    /// </summary>
    static string CardText(ContactData data, IReadOnlyList<string> phoneKeys, IReadOnlyList<string> emailKeys)
    {
        // ContactWriter builds the card, and the slot keys are then attached as X-EWS-KEY to its
        // non-blank TEL and EMAIL properties by position.
        var card = ContactWriter.Create(data);
        void PinTo(string name, IReadOnlyList<string> keys)
        {
            var ours = card.All(name).Where(p => p.Text.Trim().Length > 0).ToList();
            // The i-th non-blank property gets the i-th key; surplus properties or keys on either
            // side get nothing.
            for (int i = 0; i < ours.Count && i < keys.Count; i++) ours[i].SetParam(KeyParam, [keys[i]]);
        }
        // X-EWS-KEY rides on each TEL / EMAIL by index, so the next save finds the slot each value came
        // from — see Pinned.
        PinTo("TEL", phoneKeys); PinTo("EMAIL", emailKeys);
        return card.Serialize();
    }

    /// <summary>
    /// A PartialDate from an EWS date/dateTime value. A dateTime value converts back to local time before
    /// it becomes a civil day; one that lands in the afternoon or later counts as the next day.
    /// </summary>
    internal static PartialDate? ReadDate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value)) return null;
        // A value with a time part is moved to local time; a bare date is used as written, at
        // midnight.
        var local = text.Contains('T') ? value.ToLocalTime().DateTime : value.DateTime;
        // DateXml sends local midnight of 1990-05-04 as UTC, which at UTC+2 is
        // 1990-05-03T22:00:00Z. Read back at UTC+2 that is midnight on May 4 again. Read back at
        // UTC−5 it is 17:00 on May 3, and this rule moves it to May 4.
        if (local.Hour >= 12) local = local.AddDays(1);
        return new PartialDate(local.Year, local.Month, local.Day);
    }

    /// <summary>
    /// Reads a yyyy-MM-dd date as local midnight and writes it as a UTC timestamp; a date in any
    /// other shape throws FormatException.
    /// </summary>
    static string DateXml(string date) => DateTime.SpecifyKind(
        DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture), DateTimeKind.Local)
        .ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>Wraps an X.XElement body in the SOAP envelope EWS expects.</summary>
    internal static string Envelope(X.XElement body) => EwsClient.Envelope(body);

    /// <summary>
    /// Every request except SyncCardsAsync's paging goes through here, so EWS failures reach
    /// callers as AppExceptions. throwOnItemError false is for calls that check each response's
    /// ResponseClass themselves.
    /// </summary>
    private async Task<X.XElement> CallAsync(X.XElement body, CancellationToken ct, bool throwOnItemError = true)
    {
        try { return await _ews.CallAsync(body, ct, throwOnItemError); }
        catch (EwsException ex) { throw Translate(ex); }
    }

    /// <summary>
    /// Maps the codes the app handles to messages and flags. Conflict codes set IsConflict; a
    /// missing item or folder sets IsNotFound, which the delete and photo paths swallow. Any other
    /// code keeps the EWS message, with the exception as the inner one.
    /// </summary>
    static AppException Translate(EwsException ex) => ex.Code switch
    {
        "ErrorIrresolvableConflict" or "ErrorChangeKeyRequiredForWriteOperations" or "ErrorStaleObject"
            => new AppException("This contact was changed on another device. Contacts has refreshed it; make your change again.") { IsConflict = true },
        "ErrorItemNotFound" or "ErrorFolderNotFound"
            => new AppException("Exchange couldn't find this contact or address book. It may have been deleted on another device.") { IsNotFound = true },
        "ErrorAccessDenied"
            => new AppException("Exchange doesn't allow this account to change that address book."),
        "ErrorFolderExists" => new AppException("There's already an address book with that name."),
        _ => new AppException(ex.Message, ex)
    };

    /// <summary>
    /// One contact folder as ListFoldersAsync found it.
    /// </summary>
    private sealed record EwsFolder(string Id, string Name, bool ReadOnly, bool IsDefault);

    /// <summary>
    /// Xml keeps the native Contact so that PutAsync can read the saved item's fields from it
    /// without another call.
    /// </summary>
    private sealed record EwsContact(string Id, string? ChangeKey, X.XElement Xml, string Vcf);

    /// <summary>
    /// A field URI plus an optional slot. As a record struct it compares by value, so two Fields
    /// with the same URI and slot are the same dictionary key.
    /// </summary>
    internal readonly record struct Field(string Uri, string? Index = null);
}
