/*
 * Maps the mail-account operations onto Exchange Web Services: each method builds a SOAP body as
 * LINQ to XML elements in the messages (M) and types (T) namespaces, then sends it through the
 * single client held in _ews via CallAsync. Responses are read back by walking descendants with
 * the same namespaces. Folder listing takes two calls, and the ids from the first decide the roles
 * assigned to folders from the second. Drafts are saved by creating the new item before deleting
 * the one it replaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using MimeKit;
using IxvaRen;
using IxvaRen.Exchange;
using IxvaRen.Secrets;

namespace Mail.Core.Protocols;

/// <summary>IMailAccount over the Exchange Web Services client.</summary>
internal sealed class EwsAccount : IMailAccount
{
    static readonly XNamespace T = EwsClient.Types;
    static readonly XNamespace M = EwsClient.Messages;

    /// <summary>
    /// The order matters: GetFoldersAsync pairs the i-th response message with the i-th entry, so
    /// the names must stay in the same order as the roles they map to.
    /// </summary>
    static readonly (string Name, FolderRole Role)[] WellKnownFolders =
    [
        ("inbox", FolderRole.Inbox),
        ("drafts", FolderRole.Drafts),
        ("sentitems", FolderRole.Sent),
        ("junkemail", FolderRole.Junk),
        ("deleteditems", FolderRole.Trash),
    ];

    private readonly EwsClient _ews;

    public EwsAccount(AccountSettings settings, ISecretStore secrets)
    {
        Settings = settings;
        // Only absolute URLs with an http or https scheme pass; anything else throws before any
        // client is created.
        if (!Uri.TryCreate(settings.EwsUrl, UriKind.Absolute, out Uri? url) ||
            url.Scheme is not ("https" or "http"))
        {
            throw new AppException("The Exchange server address isn't a valid https:// URL.");
        }
        // A missing stored secret becomes an empty password rather than null.
        _ews = new EwsClient(url, settings.IncomingUserName,
                             secrets.Get(SecretKeys.Incoming(settings.Id)) ?? "", MailApp.Identity);
    }

    public AccountSettings Settings { get; }

    public async Task TestAsync(CancellationToken ct)
    {
        // Uses a minimal IdOnly lookup of the inbox as a connectivity and credential check; the
        // test succeeds when the call returns without throwing.
        await CallAsync(GetFolderBody(["inbox"]), ct);
    }

    private static XElement GetFolderBody(IEnumerable<string> distinguished) =>
        new(M + "GetFolder",
            new XElement(M + "FolderShape", new XElement(T + "BaseShape", "IdOnly")),
            new XElement(M + "FolderIds", distinguished.Select(d =>
                new XElement(T + "DistinguishedFolderId", new XAttribute("Id", d)))));

    public async Task<IReadOnlyList<MailFolder>> GetFoldersAsync(CancellationToken ct)
    {
        Dictionary<string, FolderRole> roles = [];
        // Passing false lets one missing well-known folder fail on its own; the loop below checks
        // each message's ResponseClass and skips failures, so the other roles still resolve.
        List<XElement> wellKnown = (await CallAsync(
            GetFolderBody(WellKnownFolders.Select(w => w.Name)), ct, false)).Descendants(M + "GetFolderResponseMessage").ToList();
        // Bounded by both counts, so a response with fewer or more messages than requested cannot
        // index past either list.
        for (int i = 0; i < wellKnown.Count && i < WellKnownFolders.Length; i++)
        {
            if (wellKnown[i].Attribute("ResponseClass")?.Value != "Success") continue;
            string? id = wellKnown[i].Descendants(T + "FolderId").FirstOrDefault()?.Attribute("Id")?.Value;
            if (id != null) roles[id] = WellKnownFolders[i].Role;
        }

        // A deep traversal from msgfolderroot returns the whole folder tree in one call, with
        // parent ids and folder classes added so paths can be rebuilt and non-mail folders
        // dropped.
        XElement find = new(M + "FindFolder",
            new XAttribute("Traversal", "Deep"),
            new XElement(M + "FolderShape",
                new XElement(T + "BaseShape", "Default"),
                new XElement(T + "AdditionalProperties",
                    new XElement(T + "FieldURI", new XAttribute("FieldURI", "folder:ParentFolderId")),
                    new XElement(T + "FieldURI", new XAttribute("FieldURI", "folder:FolderClass")))),
            new XElement(M + "ParentFolderIds",
                new XElement(T + "DistinguishedFolderId", new XAttribute("Id", "msgfolderroot"))));
        XElement result = await CallAsync(find, ct);
        var all = new List<(string Id, string Parent, string Name, string Class, int Unread, int Total)>();
        foreach (XElement f in result.Descendants(T + "Folders").Elements(T + "Folder"))
        {
            all.Add((f.Element(T + "FolderId")?.Attribute("Id")?.Value ?? "",
                     f.Element(T + "ParentFolderId")?.Attribute("Id")?.Value ?? "",
                     f.Element(T + "DisplayName")?.Value ?? "Folder",
                     f.Element(T + "FolderClass")?.Value ?? "IPF.Note",
                     Int(f.Element(T + "UnreadCount")?.Value), Int(f.Element(T + "TotalCount")?.Value)));
        }
        // Keeps only mail folders: class IPF.Note or a subclass such as IPF.Note.Custom, so
        // calendar or contact folders are removed. A folder with no class element defaulted to
        // IPF.Note above, so it stays; entries with no id are dropped.
        all.RemoveAll(f => f.Id.Length == 0 ||
            (f.Class != "IPF.Note" && !f.Class.StartsWith("IPF.Note.", StringComparison.Ordinal)));

        // ToDictionary throws on a repeated id, so this assumes the server returns each folder
        // once.
        Dictionary<string, (string Id, string Parent, string Name, string Class, int Unread, int Total)> byId = all.ToDictionary(f => f.Id);
        // Builds the slash path by climbing parents while they are in byId. A parent not in the
        // map, such as the root or a filtered non-mail folder, ends the path, so "Projects" above
        // "Q1" gives "Projects/Q1". The guard stops after 16 ancestors so a parent cycle cannot
        // recurse forever.
        string Walk(string id, int guard = 0)
        {
            (string Id, string Parent, string Name, string Class, int Unread, int Total) f = byId[id];
            return byId.ContainsKey(f.Parent) && guard < 16 ? Walk(f.Parent, guard + 1) + "/" + f.Name : f.Name;
        }
        MailFolder Make((string Id, string Parent, string Name, string Class, int Unread, int Total) f)
        {
            string path = Walk(f.Id);
            return new MailFolder
            {
                Id = f.Id, Name = f.Name, Path = path, Depth = path.Count(c => c == '/'),
                Role = roles.GetValueOrDefault(f.Id,
                    f.Name.Equals("Archive", StringComparison.OrdinalIgnoreCase) ? FolderRole.Archive : FolderRole.Other),
                UnreadCount = f.Unread, TotalCount = f.Total,
            };
        }
        return MailCommon.Order(all.Select(Make));
    }

    /// <summary>
    /// Requests only the fields that Items reads, on top of the item id, to keep list responses
    /// small.
    /// </summary>
    private static XElement ItemShape() =>
        new(M + "ItemShape", new XElement(T + "BaseShape", "IdOnly"), new XElement(T + "AdditionalProperties",
            new[] { "item:Subject", "message:From", "message:IsRead", "item:DateTimeReceived",
                    "item:HasAttachments", "item:Flag", "item:DisplayTo", "item:Preview",
                    "message:InternetMessageId" }.Select(f => new XElement(T + "FieldURI", new XAttribute("FieldURI", f)))));

    private static XElement SortNewestFirst() =>
        new(M + "SortOrder", new XElement(T + "FieldOrder", new XAttribute("Order", "Descending"),
            new XElement(T + "FieldURI", new XAttribute("FieldURI", "item:DateTimeReceived"))));

    private static XElement Parent(string folderId) =>
        new(M + "ParentFolderIds", new XElement(T + "FolderId", new XAttribute("Id", folderId)));

    public async Task<MessagePage> GetMessagesAsync(MailFolder folder, int offset, int count, CancellationToken ct)
    {
        // Offset-based paging over a newest-first sort: offset 50 with count 25 returns the 51st
        // to 75th newest messages.
        XElement find = new(M + "FindItem",
            new XAttribute("Traversal", "Shallow"), ItemShape(),
            new XElement(M + "IndexedPageItemView", new XAttribute("MaxEntriesReturned", count),
                new XAttribute("Offset", offset), new XAttribute("BasePoint", "Beginning")),
            SortNewestFirst(), Parent(folder.Id));
        XElement result = await CallAsync(find, ct);
        // TotalItemsInView is the folder's full count, not the page size, so callers can tell
        // whether more pages exist; a missing or bad value gives 0.
        int total = Int(result.Descendants(M + "RootFolder").FirstOrDefault()?.Attribute("TotalItemsInView")?.Value);
        return new MessagePage(Items(result, folder.Id), total);
    }

    public async Task<IReadOnlyList<MessageSummary>> SearchAsync(MailFolder folder, string query,
                                                                int max, CancellationToken ct)
    {
        XElement find = new(M + "FindItem",
            new XAttribute("Traversal", "Shallow"), ItemShape(),
            new XElement(M + "IndexedPageItemView", new XAttribute("MaxEntriesReturned", max),
                new XAttribute("Offset", 0), new XAttribute("BasePoint", "Beginning")),
            SortNewestFirst(), Parent(folder.Id), new XElement(M + "QueryString", query));
        XElement result = await CallAsync(find, ct);
        return Items(result, folder.Id);
    }

    /// <summary>
    /// Shared by listing and search to turn FindItem results into summaries. Items with no ItemId
    /// are dropped at the end, since later actions address messages by id.
    /// </summary>
    private List<MessageSummary> Items(XElement result, string folderId) =>
        result.Descendants(T + "Items").Elements().Select(m =>
        {
            XElement? sender = m.Element(T + "From")?.Element(T + "Mailbox");
            return new MessageSummary
            {
                AccountId = Settings.Id, FolderId = folderId,
                Id = m.Element(T + "ItemId")?.Attribute("Id")?.Value ?? "",
                Subject = m.Element(T + "Subject")?.Value ?? "",
                FromName = sender?.Element(T + "Name")?.Value ?? "",
                FromAddress = sender?.Element(T + "EmailAddress")?.Value ?? "",
                To = m.Element(T + "DisplayTo")?.Value?.Replace(";", ",") ?? "",
                Date = DateTimeOffset.TryParse(m.Element(T + "DateTimeReceived")?.Value,
                                              System.Globalization.CultureInfo.InvariantCulture,
                                              System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
                    ? d : DateTimeOffset.Now,
                Preview = Preview.FromText(m.Element(T + "Preview")?.Value ?? ""),
                IsRead = m.Element(T + "IsRead")?.Value != "false",
                IsFlagged = m.Element(T + "Flag")?.Element(T + "FlagStatus")?.Value == "Flagged",
                HasAttachments = m.Element(T + "HasAttachments")?.Value == "true",
                MessageId = m.Element(T + "InternetMessageId")?.Value ?? "",
            };
        }).Where(m => m.Id.Length > 0).ToList();

    public async Task<MimeMessage> GetMessageAsync(MailFolder folder, string id, CancellationToken ct)
    {
        // Asks for the full MIME content, which comes back base64-encoded and is decoded and
        // parsed by MimeKit below.
        XElement body = new(M + "GetItem",
            new XElement(M + "ItemShape", new XElement(T + "BaseShape", "IdOnly"),
                new XElement(T + "IncludeMimeContent", "true")),
            new XElement(M + "ItemIds", new XElement(T + "ItemId", new XAttribute("Id", id))));
        XElement result = await CallAsync(body, ct);
        string? mime = result.Descendants(T + "MimeContent").FirstOrDefault()?.Value;
        // Without MimeContent there is nothing to parse, so this throws instead of returning an
        // empty message.
        if (mime == null) throw new AppException("The server didn't return the message's content.");
        return await MimeMessage.LoadAsync(new MemoryStream(Convert.FromBase64String(mime)), ct);
    }

    public Task SetReadAsync(MailFolder folder, IReadOnlyList<string> ids, bool read, CancellationToken ct) =>
        UpdateAsync(ids, "message:IsRead", new XElement(T + "IsRead", read ? "true" : "false"), ct);

    public Task SetFlaggedAsync(MailFolder folder, IReadOnlyList<string> ids, bool flagged, CancellationToken ct) =>
        UpdateAsync(ids, "item:Flag", new XElement(T + "Flag", new XElement(T + "FlagStatus",
                    flagged ? "Flagged" : "NotFlagged")), ct);

    private async Task UpdateAsync(IReadOnlyList<string> ids, string field, XElement value, CancellationToken ct)
    {
        // One UpdateItem carries an ItemChange for every id, all setting the same field. SaveOnly
        // changes the item in place, AlwaysOverwrite wins over concurrent edits, and suppressing
        // read receipts keeps marking mail as read from sending receipts.
        XElement body = new(M + "UpdateItem",
            new XAttribute("MessageDisposition", "SaveOnly"), new XAttribute("ConflictResolution", "AlwaysOverwrite"),
            new XAttribute("SuppressReadReceipts", "true"),
            new XElement(M + "ItemChanges", ids.Select(id =>
                new XElement(T + "ItemChange", new XElement(T + "ItemId", new XAttribute("Id", id)),
                    new XElement(T + "Updates", new XElement(T + "SetItemField",
                        new XElement(T + "FieldURI", new XAttribute("FieldURI", field)),
                        new XElement(T + "Message", new XElement(value))))))));
        await CallAsync(body, ct);
    }

    public async Task MoveAsync(MailFolder folder, IReadOnlyList<string> ids, MailFolder destination, CancellationToken ct)
    {
        XElement body = new(M + "MoveItem",
            new XElement(M + "ToFolderId", new XElement(T + "FolderId", new XAttribute("Id", destination.Id))),
            new XElement(M + "ItemIds", ids.Select(id => new XElement(T + "ItemId", new XAttribute("Id", id)))));
        await CallAsync(body, ct);
    }

    public async Task DeleteAsync(MailFolder folder, IReadOnlyList<string> ids, CancellationToken ct)
    {
        // SoftDelete removes the items from the folder without putting them in Deleted Items.
        XElement body = new(M + "DeleteItem", new XAttribute("DeleteType", "SoftDelete"),
            new XElement(M + "ItemIds", ids.Select(id => new XElement(T + "ItemId", new XAttribute("Id", id)))));
        await CallAsync(body, ct);
    }

    public Task SendAsync(MimeMessage message, CancellationToken ct) =>
        CreateAsync(message, "SendAndSaveCopy", "sentitems", ct);

    public async Task<string?> SaveDraftAsync(MimeMessage message, string? replacesId, CancellationToken ct)
    {
        // The new draft is created before the old one is deleted, so a failed save leaves the
        // earlier draft in place.
        XElement result = await CreateAsync(message, "SaveOnly", "drafts", ct);
        if (replacesId != null)
        {
            // DeleteAsync uses only the ids, so a placeholder folder is enough. An AppException
            // here is swallowed so that a failed cleanup still returns the new draft's id.
            try { await DeleteAsync(new MailFolder { Id = "drafts", Name = "Drafts" }, [replacesId], ct); }
            catch (AppException) { }
        }
        // Returns the id of the created draft, or null if the response contains none.
        return result.Descendants(T + "ItemId").FirstOrDefault()?.Attribute("Id")?.Value;
    }

    private async Task<XElement> CreateAsync(MimeMessage message, string disposition, string folder, CancellationToken ct)
    {
        using MemoryStream memory = new();
        // The message is serialised to MIME here, and the bytes are sent base64-encoded as the
        // item's MimeContent.
        await message.WriteToAsync(memory, ct);
        XElement body = new(M + "CreateItem", new XAttribute("MessageDisposition", disposition),
            new XElement(M + "SavedItemFolderId", new XElement(T + "DistinguishedFolderId", new XAttribute("Id", folder))),
            new XElement(M + "Items", new XElement(T + "Message", new XElement(T + "MimeContent",
                new XAttribute("CharacterSet", "UTF-8"),
                Convert.ToBase64String(memory.GetBuffer(), 0, (int)memory.Length)))));
        return await CallAsync(body, ct);
    }

    internal static string Envelope(XElement body) => EwsClient.Envelope(body);

    private Task<XElement> CallAsync(XElement body, CancellationToken ct, bool throwOnItemError = true) =>
        _ews.CallAsync(body, ct, throwOnItemError);

    internal static XElement Check(XElement root, bool throwOnItemError = true) =>
        EwsClient.Check(root, throwOnItemError);

    /// <summary>
    /// Returns 0 for null, empty or non-numeric counts so that missing fields never throw.
    /// </summary>
    private static int Int(string? value) =>
        int.TryParse(value, System.Globalization.NumberStyles.Integer,
                     System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : 0;

    /// <summary>
    /// Releases the client synchronously and returns an already completed task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _ews.Dispose();
        return ValueTask.CompletedTask;
    }
}
