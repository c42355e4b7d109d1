// Part of the Exchange stand-in (see Program.cs): the users' mailboxes in memory and the EWS operations the
// clients send — GetFolder, FindFolder, CreateFolder, UpdateFolder, DeleteFolder, SyncFolderItems, FindItem,
// GetItem, CreateItem, UpdateItem, MoveItem, DeleteItem, CreateAttachment, GetAttachment, DeleteAttachment.
using System.Text;
using System.Xml.Linq;
using MimeKit;

namespace EwsServer;

sealed class Folder
{
    public string Id = Server.NewId();
    public string? Parent;
    public string Name = "";
    public string Class = "IPF.Note";
    public string? Distinguished;
}

sealed class Attachment
{
    public string Id = Server.NewId();
    public string Name = "";
    public string ContentType = "application/octet-stream";
    public bool IsContactPhoto;
    public byte[] Content = [];
}

sealed class Item
{
    public string Id = Server.NewId();
    public string ChangeKey = Server.NewId();
    public string Folder = "";
    public DateTimeOffset Received = DateTimeOffset.UtcNow;
    // A contact: its t:Contact element as written (without ItemId). A message: its MIME.
    public XElement? Contact;
    public MimeMessage? Message;
    public bool IsRead;
    public bool Flagged;
    public List<Attachment> Attachments = [];
}

sealed class Mailbox
{
    public readonly List<Folder> Folders = [];
    public readonly List<Item> Items = [];

    public Mailbox()
    {
        var root = new Folder { Name = "Top of Information Store", Distinguished = "msgfolderroot" };
        Folders.Add(root);
        foreach (var (id, name, cls) in new[]
        {
            ("inbox", "Inbox", "IPF.Note"), ("drafts", "Drafts", "IPF.Note"), ("sentitems", "Sent Items", "IPF.Note"),
            ("junkemail", "Junk Email", "IPF.Note"), ("deleteditems", "Deleted Items", "IPF.Note"),
            ("contacts", "Contacts", "IPF.Contact"),
        })
            Folders.Add(new Folder { Name = name, Class = cls, Distinguished = id, Parent = root.Id });
    }

    public Folder Get(string distinguished) => Folders.First(f => f.Distinguished == distinguished);
}

/// <summary>An EWS error for one item or folder: ResponseClass="Error" with this code.</summary>
sealed class EwsError(string code, string text) : Exception(text)
{
    public string Code { get; } = code;
}

sealed class Server(Dictionary<string, string> passwords)
{
    static readonly XNamespace S = "http://schemas.xmlsoap.org/soap/envelope/";
    static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";
    static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";

    readonly Dictionary<string, Mailbox> _mailboxes =
        passwords.Keys.ToDictionary(u => u, _ => new Mailbox(), StringComparer.OrdinalIgnoreCase);
    readonly object _gate = new();

    public static string NewId() => Convert.ToBase64String(Guid.NewGuid().ToByteArray());

    static string Name(string login)
    {
        var slash = login.LastIndexOf('\\');
        if (slash >= 0) login = login[(slash + 1)..];
        var at = login.LastIndexOf('@');
        return at > 0 ? login[..at] : login;
    }

    public bool HasUser(string name) => _mailboxes.ContainsKey(name);

    /// <summary>The user an HTTP Basic Authorization header signs in, or null.</summary>
    public string? SignIn(string authorization)
    {
        if (!authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
        string text;
        try { text = Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..].Trim())); }
        catch (FormatException) { return null; }
        var colon = text.IndexOf(':');
        if (colon < 0) return null;
        var user = Name(text[..colon]);
        return passwords.TryGetValue(user, out var password) && password == text[(colon + 1)..] ? user : null;
    }

    /// <summary>Answers one SOAP request; the flag says the answer is a SOAP fault.</summary>
    public (XElement Reply, bool Fault) Call(string user, XElement envelope)
    {
        var op = envelope.Element(S + "Body")?.Elements().FirstOrDefault();
        XElement? body;
        lock (_gate)
        {
            var box = _mailboxes[user];
            body = op is null || op.Name.Namespace != M ? null : op.Name.LocalName switch
            {
                "GetFolder" => Each(op, op.Element(M + "FolderIds")?.Elements(),
                    id => new XElement(M + "Folders", FolderXml(box, FolderOf(box, id), op.Element(M + "FolderShape")))),
                "FindFolder" => Each(op, [op], _ => FindFolder(box, op)),
                "CreateFolder" => Each(op, op.Element(M + "Folders")?.Elements(),
                    f => new XElement(M + "Folders", FolderXml(box, CreateFolder(box, op, f), null))),
                "UpdateFolder" => Each(op, op.Element(M + "FolderChanges")?.Elements(T + "FolderChange"),
                    c => new XElement(M + "Folders", FolderXml(box, UpdateFolder(box, c), null))),
                "DeleteFolder" => Each(op, op.Element(M + "FolderIds")?.Elements(),
                    id => DeleteFolder(box, FolderOf(box, id), op.Attribute("DeleteType")?.Value)),
                "SyncFolderItems" => Each(op, [op], _ => SyncFolderItems(box, op)),
                "FindItem" => Each(op, [op], _ => FindItem(box, op)),
                "GetItem" => Each(op, op.Element(M + "ItemIds")?.Elements(),
                    id => new XElement(M + "Items", ItemXml(ItemOf(box, id), op.Element(M + "ItemShape")))),
                "CreateItem" => Each(op, op.Element(M + "Items")?.Elements(),
                    i => new XElement(M + "Items", CreateItem(box, op, i) is { } item ? ItemXml(item, null) : null)),
                "UpdateItem" => Each(op, op.Element(M + "ItemChanges")?.Elements(T + "ItemChange"),
                    c => new XElement(M + "Items", ItemXml(UpdateItem(box, op, c), null))),
                "MoveItem" => Each(op, op.Element(M + "ItemIds")?.Elements(),
                    id => new XElement(M + "Items", ItemXml(Move(box, ItemOf(box, id), FolderOf(box, op.Element(M + "ToFolderId")?.Elements().FirstOrDefault())), null))),
                "DeleteItem" => Each(op, op.Element(M + "ItemIds")?.Elements(),
                    id => DeleteItem(box, ItemOf(box, id), op.Attribute("DeleteType")?.Value)),
                "CreateAttachment" => Each(op, op.Element(M + "Attachments")?.Elements(),
                    a => CreateAttachment(ItemOf(box, op.Element(M + "ParentItemId")), a)),
                "GetAttachment" => Each(op, op.Element(M + "AttachmentIds")?.Elements(),
                    id => GetAttachment(box, id)),
                "DeleteAttachment" => Each(op, op.Element(M + "AttachmentIds")?.Elements(),
                    id => DeleteAttachment(box, id)),
                _ => null,
            };
        }
        if (body is null)
        {
            return (Envelope(new XElement(S + "Fault",
                new XElement("faultcode", "a:ErrorInvalidRequest"),
                new XElement("faultstring", "The request is invalid."))), true);
        }
        return (Envelope(body), false);
    }

    static XElement Envelope(XElement body) => new(S + "Envelope",
        new XAttribute(XNamespace.Xmlns + "s", S), new XAttribute(XNamespace.Xmlns + "m", M), new XAttribute(XNamespace.Xmlns + "t", T),
        new XElement(S + "Header", new XElement(T + "ServerVersionInfo", new XAttribute("MajorVersion", 15),
            new XAttribute("MinorVersion", 0), new XAttribute("Version", "V2_23"))),
        new XElement(S + "Body", body));

    /// <summary>One response message per element of <paramref name="parts"/>, each a success or its own error.</summary>
    static XElement? Each(XElement op, IEnumerable<XElement>? parts, Func<XElement, object?> answer)
    {
        if (parts is null) return null;
        var name = op.Name.LocalName;
        var messages = new List<XElement>();
        foreach (var part in parts)
        {
            try
            {
                var content = answer(part);
                messages.Add(new XElement(M + name + "ResponseMessage", new XAttribute("ResponseClass", "Success"),
                    new XElement(M + "ResponseCode", "NoError"), content));
            }
            catch (EwsError e)
            {
                messages.Add(new XElement(M + name + "ResponseMessage", new XAttribute("ResponseClass", "Error"),
                    new XElement(M + "MessageText", e.Message), new XElement(M + "ResponseCode", e.Code),
                    new XElement(M + "DescriptiveLinkKey", 0)));
            }
        }
        return new XElement(M + name + "Response", new XElement(M + "ResponseMessages", messages));
    }

    // -- Folders -------------------------------------------------------------------------------------------

    static Folder FolderOf(Mailbox box, XElement? id)
    {
        var value = id?.Attribute("Id")?.Value;
        var folder = id?.Name == T + "DistinguishedFolderId"
            ? box.Folders.FirstOrDefault(f => f.Distinguished == value)
            : box.Folders.FirstOrDefault(f => f.Id == value);
        return folder ?? throw new EwsError("ErrorFolderNotFound", "The specified folder could not be found in the store.");
    }

    static HashSet<string> Fields(XElement? shape) =>
        (shape?.Element(T + "AdditionalProperties")?.Elements(T + "FieldURI") ?? [])
        .Select(f => f.Attribute("FieldURI")?.Value ?? "").ToHashSet();

    static XElement FolderXml(Mailbox box, Folder f, XElement? shape)
    {
        bool contacts = f.Class == "IPF.Contact";
        var x = new XElement(T + (contacts ? "ContactsFolder" : "Folder"), new XElement(T + "FolderId", new XAttribute("Id", f.Id)));
        if (shape?.Element(T + "BaseShape")?.Value is not ("Default" or "AllProperties")) return x;
        var fields = Fields(shape);
        if (fields.Contains("folder:ParentFolderId") && f.Parent != null)
            x.Add(new XElement(T + "ParentFolderId", new XAttribute("Id", f.Parent)));
        if (fields.Contains("folder:FolderClass")) x.Add(new XElement(T + "FolderClass", f.Class));
        x.Add(new XElement(T + "DisplayName", f.Name),
            new XElement(T + "TotalCount", box.Items.Count(i => i.Folder == f.Id)),
            new XElement(T + "ChildFolderCount", box.Folders.Count(c => c.Parent == f.Id)));
        // Every right is reported as true for any folder, unlike Exchange, which reports the
        // rights the caller holds.
        if (fields.Contains("folder:EffectiveRights"))
            x.Add(new XElement(T + "EffectiveRights", new[] { "CreateAssociated", "CreateContents", "CreateHierarchy", "Delete", "Modify", "Read" }
                .Select(r => new XElement(T + r, "true"))));
        if (!contacts) x.Add(new XElement(T + "UnreadCount", box.Items.Count(i => i.Folder == f.Id && i.Message != null && !i.IsRead)));
        return x;
    }

    static XElement FindFolder(Mailbox box, XElement op)
    {
        var parent = FolderOf(box, op.Element(M + "ParentFolderIds")?.Elements().FirstOrDefault());
        bool deep = op.Attribute("Traversal")?.Value == "Deep";
        var found = new List<Folder>();
        void Walk(Folder f)
        {
            foreach (var child in box.Folders.Where(c => c.Parent == f.Id))
            {
                found.Add(child);
                if (deep) Walk(child);
            }
        }
        Walk(parent);
        // All found folders come back at once with IncludesLastItemInRange always true; a paged
        // folder view is ignored here, unlike Exchange.
        return new XElement(M + "RootFolder",
            new XAttribute("TotalItemsInView", found.Count), new XAttribute("IncludesLastItemInRange", "true"),
            new XElement(T + "Folders", found.Select(f => FolderXml(box, f, op.Element(M + "FolderShape")))));
    }

    static Folder CreateFolder(Mailbox box, XElement op, XElement x)
    {
        var parent = FolderOf(box, op.Element(M + "ParentFolderId")?.Elements().FirstOrDefault());
        var name = x.Element(T + "DisplayName")?.Value ?? "";
        if (box.Folders.Any(f => f.Parent == parent.Id && f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new EwsError("ErrorFolderExists", "A folder with the specified name already exists.");
        var folder = new Folder
        {
            Parent = parent.Id, Name = name,
            Class = x.Element(T + "FolderClass")?.Value ?? (x.Name.LocalName == "ContactsFolder" ? "IPF.Contact" : "IPF.Note"),
        };
        box.Folders.Add(folder);
        return folder;
    }

    static Folder UpdateFolder(Mailbox box, XElement change)
    {
        var folder = FolderOf(box, change.Elements().FirstOrDefault(e => e.Name != T + "Updates"));
        foreach (var set in change.Element(T + "Updates")?.Elements() ?? [])
        {
            // Only DisplayName can be set in this stub, unlike Exchange, which also accepts other
            // folder fields.
            if (set.Name != T + "SetFolderField" || set.Element(T + "FieldURI")?.Attribute("FieldURI")?.Value != "folder:DisplayName")
                throw new EwsError("ErrorInvalidPropertyUpdateSentMessage", "This property can't be updated here.");
            folder.Name = set.Elements().Skip(1).FirstOrDefault()?.Element(T + "DisplayName")?.Value ?? folder.Name;
        }
        return folder;
    }

    static object? DeleteFolder(Mailbox box, Folder folder, string? type)
    {
        if (folder.Distinguished != null)
            throw new EwsError("ErrorDeleteDistinguishedFolder", "Distinguished folders cannot be deleted.");
        if (type == "MoveToDeletedItems" && folder.Parent != box.Get("deleteditems").Id)
        {
            folder.Parent = box.Get("deleteditems").Id;
            return null;
        }
        var gone = new HashSet<string> { folder.Id };
        for (int before = 0; before != gone.Count;)
        {
            before = gone.Count;
            gone.UnionWith(box.Folders.Where(f => f.Parent != null && gone.Contains(f.Parent)).Select(f => f.Id));
        }
        box.Folders.RemoveAll(f => gone.Contains(f.Id));
        box.Items.RemoveAll(i => gone.Contains(i.Folder));
        return null;
    }

    // -- Items ---------------------------------------------------------------------------------------------

    static Item ItemOf(Mailbox box, XElement? id) =>
        box.Items.FirstOrDefault(i => i.Id == id?.Attribute("Id")?.Value)
        ?? throw new EwsError("ErrorItemNotFound", "The specified object was not found in the store.");

    static IEnumerable<XElement> MailboxXml(InternetAddress? a) => a is MailboxAddress m
        ? [new XElement(T + "Mailbox", new XElement(T + "Name", m.Name is { Length: > 0 } ? m.Name : m.Address),
            new XElement(T + "EmailAddress", m.Address), new XElement(T + "RoutingType", "SMTP"))]
        : [];

    static XElement ItemXml(Item item, XElement? shape)
    {
        var x = new XElement(T + (item.Contact != null ? "Contact" : "Message"));
        var baseShape = shape?.Element(T + "BaseShape")?.Value;
        var fields = Fields(shape);
        if (baseShape is "Default" or "AllProperties")
            fields.UnionWith(item.Contact != null ? ["contacts:HasPicture"]
                : ["item:Subject", "message:From", "message:IsRead", "item:DateTimeReceived", "item:HasAttachments",
                   "item:Flag", "item:DisplayTo", "item:Preview", "message:InternetMessageId"]);
        if (item.Message != null && shape?.Element(T + "IncludeMimeContent")?.Value == "true")
        {
            using var mime = new MemoryStream();
            item.Message.WriteTo(mime);
            x.Add(new XElement(T + "MimeContent", new XAttribute("CharacterSet", "UTF-8"), Convert.ToBase64String(mime.ToArray())));
        }
        x.Add(new XElement(T + "ItemId", new XAttribute("Id", item.Id), new XAttribute("ChangeKey", item.ChangeKey)));
        if (fields.Contains("item:Attachments") && item.Attachments.Count > 0)
            x.Add(new XElement(T + "Attachments", item.Attachments.Select(a => new XElement(T + "FileAttachment",
                new XElement(T + "AttachmentId", new XAttribute("Id", a.Id)), new XElement(T + "Name", a.Name),
                new XElement(T + "ContentType", a.ContentType), new XElement(T + "Size", a.Content.Length),
                new XElement(T + "IsContactPhoto", a.IsContactPhoto ? "true" : "false")))));
        if (item.Contact is { } contact)
        {
            // Extended properties come back only when asked for by their ExtendedFieldURI.
            var asked = shape?.Element(T + "AdditionalProperties")?.Elements(T + "ExtendedFieldURI").ToList() ?? [];
            x.Add(contact.Elements(T + "ExtendedProperty").Where(p => asked.Any(a => SameUri(a, p.Element(T + "ExtendedFieldURI")))));
            if (baseShape is "Default" or "AllProperties") x.Add(contact.Elements().Where(e => e.Name != T + "ExtendedProperty"));
            if (fields.Contains("contacts:HasPicture"))
                x.Add(new XElement(T + "HasPicture", item.Attachments.Any(a => a.IsContactPhoto) ? "true" : "false"));
            return x;
        }
        var m = item.Message!;
        if (fields.Contains("item:Subject")) x.Add(new XElement(T + "Subject", m.Subject ?? ""));
        if (fields.Contains("item:DateTimeReceived")) x.Add(new XElement(T + "DateTimeReceived", item.Received.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")));
        if (fields.Contains("item:HasAttachments")) x.Add(new XElement(T + "HasAttachments", m.Attachments.Any() ? "true" : "false"));
        if (fields.Contains("item:DisplayTo"))
            x.Add(new XElement(T + "DisplayTo", string.Join("; ", m.To.Mailboxes.Select(a => a.Name is { Length: > 0 } ? a.Name : a.Address))));
        if (fields.Contains("item:Preview")) x.Add(new XElement(T + "Preview", Text(m) is var t && t.Length > 256 ? t[..256] : t));
        if (fields.Contains("item:Flag")) x.Add(new XElement(T + "Flag", new XElement(T + "FlagStatus", item.Flagged ? "Flagged" : "NotFlagged")));
        if (fields.Contains("message:From")) x.Add(new XElement(T + "From", MailboxXml(m.From.Mailboxes.FirstOrDefault())));
        if (fields.Contains("message:InternetMessageId") && m.MessageId != null) x.Add(new XElement(T + "InternetMessageId", "<" + m.MessageId + ">"));
        if (fields.Contains("message:IsRead")) x.Add(new XElement(T + "IsRead", item.IsRead ? "true" : "false"));
        return x;
    }

    static string Text(MimeMessage m) =>
        string.Join(' ', (m.TextBody ?? m.HtmlBody ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>Two ExtendedFieldURIs naming the same property (PropertyTag compared as a number).</summary>
    static bool SameUri(XElement? a, XElement? b)
    {
        if (a is null || b is null) return false;
        static string Key(XElement u) => string.Join("|", u.Attributes().Where(x => x.Name != "PropertyType")
            .OrderBy(x => x.Name.LocalName).Select(x => x.Name.LocalName + "=" + (x.Name == "PropertyTag" ? Tag(x.Value) : x.Value)));
        static string Tag(string v) => (v.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? Convert.ToInt32(v[2..], 16) : int.Parse(v)).ToString();
        return Key(a) == Key(b);
    }

    static XElement[] SyncFolderItems(Mailbox box, XElement op)
    {
        var folder = FolderOf(box, op.Element(M + "SyncFolderId")?.Elements().FirstOrDefault());
        var max = int.TryParse(op.Element(M + "MaxChangesReturned")?.Value, out var n) ? n : 512;
        // The sync state is what the client has seen: item id and change key, one pair a line.
        var known = new Dictionary<string, string>();
        if (op.Element(M + "SyncState")?.Value is { Length: > 0 } state)
        {
            try
            {
                foreach (var line in Encoding.UTF8.GetString(Convert.FromBase64String(state)).Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    known[line[..line.IndexOf('\t')]] = line[(line.IndexOf('\t') + 1)..];
            }
            catch (Exception e) when (e is FormatException or ArgumentException)
            {
                throw new EwsError("ErrorInvalidSyncStateData", "Synchronization state data is corrupt or otherwise invalid.");
            }
        }
        var items = box.Items.Where(i => i.Folder == folder.Id).OrderBy(i => i.Received).ToList();
        var changes = new List<XElement>();
        foreach (var item in items.Where(i => !known.TryGetValue(i.Id, out var ck) || ck != i.ChangeKey))
        {
            if (changes.Count == max) break;
            changes.Add(new XElement(T + (known.ContainsKey(item.Id) ? "Update" : "Create"),
                new XElement(T + (item.Contact != null ? "Contact" : "Message"),
                    new XElement(T + "ItemId", new XAttribute("Id", item.Id), new XAttribute("ChangeKey", item.ChangeKey)))));
            known[item.Id] = item.ChangeKey;
        }
        foreach (var id in known.Keys.Where(id => items.All(i => i.Id != id)).ToList())
        {
            if (changes.Count == max) break;
            changes.Add(new XElement(T + "Delete", new XElement(T + "ItemId", new XAttribute("Id", id))));
            known.Remove(id);
        }
        bool last = items.All(i => known.TryGetValue(i.Id, out var ck) && ck == i.ChangeKey) && known.Count == items.Count;
        return [new XElement(M + "SyncState", Convert.ToBase64String(Encoding.UTF8.GetBytes(
                string.Concat(known.Select(k => k.Key + "\t" + k.Value + "\n"))))),
            new XElement(M + "IncludesLastItemInRange", last ? "true" : "false"), new XElement(M + "Changes", changes)];
    }

    static XElement FindItem(Mailbox box, XElement op)
    {
        var folder = FolderOf(box, op.Element(M + "ParentFolderIds")?.Elements().FirstOrDefault());
        IEnumerable<Item> items = box.Items.Where(i => i.Folder == folder.Id);
        if (op.Element(M + "QueryString")?.Value is { Length: > 0 } query)
        {
            // Every word must appear in the subject, the sender, the recipients or the text.
            var words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Each word is matched as a plain substring of the message's subject, sender,
            // recipients and text, not parsed as Exchange's Advanced Query Syntax; contacts never
            // match a query here.
            items = items.Where(i => i.Message is { } m && words.All(w =>
                (m.Subject + " " + m.From + " " + m.To + " " + m.Cc + " " + Text(m)).Contains(w, StringComparison.OrdinalIgnoreCase)));
        }
        var order = op.Element(M + "SortOrder")?.Element(T + "FieldOrder");
        var list = order?.Attribute("Order")?.Value == "Ascending"
            ? items.OrderBy(i => i.Received).ToList() : items.OrderByDescending(i => i.Received).ToList();
        var view = op.Element(M + "IndexedPageItemView");
        int offset = int.TryParse(view?.Attribute("Offset")?.Value, out var o) ? o : 0;
        int max = int.TryParse(view?.Attribute("MaxEntriesReturned")?.Value, out var c) ? c : int.MaxValue;
        if (view?.Attribute("BasePoint")?.Value == "End") offset = Math.Max(0, list.Count - offset - max);
        var page = list.Skip(offset).Take(max).ToList();
        return new XElement(M + "RootFolder", new XAttribute("IndexedPagingOffset", offset + page.Count),
            new XAttribute("TotalItemsInView", list.Count),
            new XAttribute("IncludesLastItemInRange", offset + page.Count >= list.Count ? "true" : "false"),
            new XElement(T + "Items", page.Select(i => ItemXml(i, op.Element(M + "ItemShape")))));
    }

    Item? CreateItem(Mailbox box, XElement op, XElement x)
    {
        var disposition = op.Attribute("MessageDisposition")?.Value;
        var saved = op.Element(M + "SavedItemFolderId")?.Elements().FirstOrDefault();
        if (x.Name == T + "Contact")
        {
            var folder = saved is null ? box.Get("contacts") : FolderOf(box, saved);
            var contact = new XElement(x);
            contact.Elements(T + "ItemId").Remove();
            var item = new Item { Folder = folder.Id, Contact = contact };
            box.Items.Add(item);
            return item;
        }
        // Only contacts and MIME messages can be created here, unlike Exchange, which also builds
        // a message from fields such as Subject and Body.
        if (x.Name != T + "Message" || x.Element(T + "MimeContent")?.Value is not { } mime)
            throw new EwsError("ErrorInvalidRequest", "Only contacts and messages given as MIME can be created here.");
        MimeMessage message;
        try { message = MimeMessage.Load(new MemoryStream(Convert.FromBase64String(mime))); }
        catch (Exception e) when (e is FormatException or ParseException)
        {
            throw new EwsError("ErrorMimeContentConversionFailed", "Unable to convert the MIME content.");
        }
        Item? copy = null;
        if (disposition != "SendOnly")
        {
            var folder = saved is null ? box.Get(disposition == "SaveOnly" ? "drafts" : "sentitems") : FolderOf(box, saved);
            copy = new Item { Folder = folder.Id, Message = message, IsRead = true };
            box.Items.Add(copy);
        }
        if (disposition is "SendOnly" or "SendAndSaveCopy")
        {
            // Delivered to every recipient whose address's local part is a user here; Bcc stays with the sender.
            var recipients = message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(message.Bcc.Mailboxes)
                .Select(a => a.Address).Where(a => a.Contains('@')).Select(a => a[..a.LastIndexOf('@')])
                .Where(_mailboxes.ContainsKey).Distinct(StringComparer.OrdinalIgnoreCase);
            // Recipients are matched by local part alone, so an address at any domain reaches the
            // user here; Exchange routes by the full address.
            foreach (var name in recipients)
            {
                var delivered = MimeMessage.Load(new MemoryStream(Convert.FromBase64String(mime)));
                delivered.Bcc.Clear();
                _mailboxes[name].Items.Add(new Item { Folder = _mailboxes[name].Get("inbox").Id, Message = delivered });
            }
        }
        // A sent message's saved copy isn't returned.
        return disposition == "SaveOnly" || disposition is null ? copy : null;
    }

    static Item UpdateItem(Mailbox box, XElement op, XElement change)
    {
        var id = change.Element(T + "ItemId");
        var item = ItemOf(box, id);
        var resolution = op.Attribute("ConflictResolution")?.Value ?? "AutoResolve";
        if (resolution != "AlwaysOverwrite")
        {
            var key = id?.Attribute("ChangeKey")?.Value;
            if (key is null)
                throw new EwsError("ErrorChangeKeyRequiredForWriteOperations",
                    "When making a request that requires a change key, you must supply a change key.");
            if (key != item.ChangeKey)
                throw new EwsError("ErrorIrresolvableConflict",
                    "The send or update operation could not be performed because the change key passed in the request does not match the current change key for the item.");
        }
        foreach (var update in change.Element(T + "Updates")?.Elements() ?? [])
        {
            var path = update.Elements().First();
            var value = update.Name == T + "DeleteItemField" ? null : update.Elements().Skip(1).FirstOrDefault()?.Elements().FirstOrDefault();
            if (item.Contact is { } contact) UpdateContact(contact, path, value);
            else if (value?.Name == T + "IsRead") item.IsRead = value.Value == "true";
            else if (value?.Name == T + "Flag") item.Flagged = value.Element(T + "FlagStatus")?.Value == "Flagged";
            else throw new EwsError("ErrorInvalidPropertySet", "This property can't be changed here.");
        }
        item.ChangeKey = NewId();
        return item;
    }

    /// <summary>
    /// Sets (value given) or deletes one field of a stored contact: a whole element (FieldURI), one entry or
    /// one part of an address entry of a dictionary (IndexedFieldURI), or an extended property.
    /// </summary>
    static void UpdateContact(XElement contact, XElement path, XElement? value)
    {
        if (path.Name == T + "ExtendedFieldURI")
        {
            contact.Elements(T + "ExtendedProperty").Where(p => SameUri(path, p.Element(T + "ExtendedFieldURI"))).Remove();
            if (value != null) contact.Add(new XElement(value));
            return;
        }
        var uri = path.Attribute("FieldURI")?.Value ?? "";
        var tail = uri[(uri.IndexOf(':') + 1)..];
        if (path.Name == T + "FieldURI")
        {
            contact.Elements(value?.Name ?? T + tail).Remove();
            if (value != null) contact.Add(new XElement(value));
            return;
        }
        // contacts:EmailAddress → EmailAddresses; contacts:PhysicalAddress:City → PhysicalAddresses, part City.
        var parts = tail.Split(':');
        var dictionary = T + (parts[0] == "PhoneNumber" ? "PhoneNumbers" : parts[0] + "es");
        var key = path.Attribute("FieldIndex")?.Value;
        var stored = contact.Element(dictionary);
        var entry = stored?.Elements(T + "Entry").FirstOrDefault(e => e.Attribute("Key")?.Value == key);
        var given = value?.Element(T + "Entry");
        if (parts.Length > 1)
        {
            entry?.Elements(T + parts[1]).Remove();
            if (given?.Element(T + parts[1]) is { } part)
            {
                if (stored is null) contact.Add(stored = new XElement(dictionary));
                if (entry is null) stored.Add(entry = new XElement(T + "Entry", new XAttribute("Key", key ?? "")));
                entry.Add(new XElement(part));
            }
            if (entry != null && !entry.HasElements) entry.Remove();
        }
        else
        {
            entry?.Remove();
            if (given != null)
            {
                if (stored is null) contact.Add(stored = new XElement(dictionary));
                stored.Add(new XElement(given));
            }
        }
        if (stored != null && !stored.HasElements) stored.Remove();
    }

    static Item Move(Mailbox box, Item item, Folder to)
    {
        // A moved item gets a new id, as in Exchange.
        item.Folder = to.Id;
        item.Id = NewId();
        item.ChangeKey = NewId();
        return item;
    }

    static object? DeleteItem(Mailbox box, Item item, string? type)
    {
        var trash = box.Get("deleteditems");
        // Any DeleteType other than MoveToDeletedItems removes the item at once; Exchange keeps
        // soft-deleted items recoverable.
        if (type == "MoveToDeletedItems" && item.Folder != trash.Id) Move(box, item, trash);
        else box.Items.Remove(item);
        return null;
    }

    // -- Attachments ---------------------------------------------------------------------------------------

    static XElement AttachmentXml(Item item, Attachment a, bool content) => new(T + "FileAttachment",
        new XElement(T + "AttachmentId", new XAttribute("Id", a.Id), new XAttribute("RootItemId", item.Id),
            new XAttribute("RootItemChangeKey", item.ChangeKey)),
        content ? new object[] { new XElement(T + "Name", a.Name), new XElement(T + "ContentType", a.ContentType),
                   new XElement(T + "Size", a.Content.Length), new XElement(T + "IsContactPhoto", a.IsContactPhoto ? "true" : "false"),
                   new XElement(T + "Content", Convert.ToBase64String(a.Content)) } : null);

    static XElement CreateAttachment(Item item, XElement x)
    {
        // Only file attachments are accepted here, unlike Exchange, which also accepts item
        // attachments.
        if (x.Name != T + "FileAttachment") throw new EwsError("ErrorInvalidRequest", "Only file attachments can be added here.");
        var a = new Attachment
        {
            Name = x.Element(T + "Name")?.Value ?? "",
            ContentType = x.Element(T + "ContentType")?.Value ?? "application/octet-stream",
            IsContactPhoto = x.Element(T + "IsContactPhoto")?.Value == "true",
            Content = Convert.FromBase64String(x.Element(T + "Content")?.Value ?? ""),
        };
        item.Attachments.Add(a);
        item.ChangeKey = NewId();
        return new XElement(M + "Attachments", AttachmentXml(item, a, false));
    }

    static (Item, Attachment) AttachmentOf(Mailbox box, XElement id)
    {
        var value = id.Attribute("Id")?.Value;
        foreach (var item in box.Items)
            if (item.Attachments.FirstOrDefault(a => a.Id == value) is { } a) return (item, a);
        throw new EwsError("ErrorItemNotFound", "The specified object was not found in the store.");
    }

    static XElement GetAttachment(Mailbox box, XElement id)
    {
        var (item, a) = AttachmentOf(box, id);
        return new XElement(M + "Attachments", AttachmentXml(item, a, true));
    }

    static XElement DeleteAttachment(Mailbox box, XElement id)
    {
        var (item, a) = AttachmentOf(box, id);
        item.Attachments.Remove(a);
        item.ChangeKey = NewId();
        return new XElement(M + "RootItemId", new XAttribute("RootItemId", item.Id), new XAttribute("RootItemChangeKey", item.ChangeKey));
    }
}
