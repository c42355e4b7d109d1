// A stand-in for Microsoft Graph, written from the clients' calls: the contact folder and contact
// requests of 001_ContactsCore/src/Accounts/GraphContactAccount.cs and the mail folder, message, move,
// flag, delete and send requests of 005_MailCore/src/Protocols/GraphAccount.cs, under /v1.0/me/.
// Everything is kept in memory, one mailbox per user; the bearer token of each request is checked with
// the sign-in stand-in's POST /introspect. HTTP on 127.0.0.1, or HTTPS with a PEM certificate and key,
// so that the absolute https:// @odata.nextLink links the clients follow point back here.
//
//   dotnet run --project stubs/GraphServer -- --port 5310 --sign-in http://127.0.0.1:5300 [--cert cert.pem --key key.pem]
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MimeKit;

namespace GraphServer;

public static class GraphStandIn
{
    public static void Main(string[] args)
    {
        string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        if (Arg("--port") is not { } port || Arg("--sign-in") is not { } signIn)
            throw new ArgumentException("usage: GraphServer --port N --sign-in URL [--cert PEM --key PEM]");
        var cert = Arg("--cert") is { } pem ? X509Certificate2.CreateFromPemFile(pem, Arg("--key")) : null;
        Build(int.Parse(port), signIn, cert).Run();
    }

    /// <summary>The stand-in on 127.0.0.1:<paramref name="port"/>; HTTPS with <paramref name="certificate"/> when one is given.</summary>
    public static WebApplication Build(int port, string signIn, X509Certificate2? certificate = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => { if (certificate is not null) l.UseHttps(certificate); }));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var http = new HttpClient();
        var graph = new Graph();
        signIn = signIn.TrimEnd('/');

        app.Run(async cx =>
        {
            Reply reply;
            try
            {
                var user = await UserAsync(cx.Request.Headers.Authorization.ToString());
                if (user is null)
                {
                    cx.Response.Headers.WWWAuthenticate = "Bearer";
                    reply = Graph.Error(401, "InvalidAuthenticationToken", "Access token is empty or not valid.");
                }
                else if (!cx.Request.Path.StartsWithSegments("/v1.0/me", out var rest))
                    reply = Graph.Error(404, "ResourceNotFound", "Only /v1.0/me/ is served here.");
                else
                {
                    using var buffer = new MemoryStream();
                    await cx.Request.Body.CopyToAsync(buffer);
                    var url = $"{cx.Request.Scheme}://{cx.Request.Host}{cx.Request.Path}";
                    var segments = rest.Value!.Split('/', StringSplitOptions.RemoveEmptyEntries);
                    lock (graph) reply = graph.Handle(user, cx.Request.Method, segments, cx.Request.Query, url, buffer.ToArray(), cx.Request.ContentType);
                }
            }
            catch (GraphError e) { reply = Graph.Error(e.Status, e.Code, e.Message); }
            catch (HttpRequestException e) { reply = Graph.Error(500, "InternalServerError", "The sign-in stand-in didn't answer: " + e.Message); }
            catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException)
            { reply = Graph.Error(400, "BadRequest", e.Message); }
            cx.Response.StatusCode = reply.Status;
            if (reply.Json is not null)
            {
                cx.Response.ContentType = "application/json; odata.metadata=minimal";
                await cx.Response.WriteAsync(reply.Json.ToJsonString(Graph.Options));
            }
            else if (reply.Bytes is not null)
            {
                cx.Response.ContentType = reply.Type;
                await cx.Response.Body.WriteAsync(reply.Bytes);
            }
        });
        return app;

        // The user the sign-in stand-in says the bearer token belongs to; null for a missing or refused token.
        async Task<string?> UserAsync(string authorization)
        {
            if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            using var response = await http.PostAsync(signIn + "/introspect",
                new FormUrlEncodedContent([new("token", authorization[7..].Trim())]));
            if (!response.IsSuccessStatusCode) return null;
            var node = JsonNode.Parse(await response.Content.ReadAsStringAsync());
            return node?["active"]?.GetValue<bool>() == true ? node["username"]?.GetValue<string>() : null;
        }
    }
}

internal record Reply(int Status, JsonNode? Json = null, byte[]? Bytes = null, string? Type = null);

internal sealed class GraphError(int status, string code, string message) : Exception(message)
{
    public int Status => status;
    public string Code => code;
}

internal sealed class MailFolder(string id, string name, string? parent, string? wellKnown)
{
    public string Id => id;
    public string? Parent => parent;
    public string? WellKnown => wellKnown;
    public string Name { get; set; } = name;
}

internal sealed class Message(string folder, byte[] mime, bool isRead, bool isDraft)
{
    public string Id { get; set; } = Graph.NewId();
    public string Folder { get; set; } = folder;
    public byte[] Mime => mime;
    public MimeMessage Parsed { get; } = MimeMessage.Load(new MemoryStream(mime));
    public DateTime Received { get; } = DateTime.UtcNow;
    public bool IsRead { get; set; } = isRead;
    public bool IsDraft => isDraft;
    public string FlagStatus { get; set; } = "notFlagged";
}

internal sealed class Mailbox
{
    public readonly string ContactsRoot = Graph.NewId();
    public readonly List<JsonObject> ContactFolders = [];
    public readonly List<JsonObject> Contacts = [];
    public readonly Dictionary<string, (byte[] Bytes, string Type)> Photos = [];
    public readonly List<MailFolder> Folders = [new(Graph.NewId(), "Top of Information Store", null, "msgfolderroot")];
    public readonly List<Message> Messages = [];

    public Mailbox()
    {
        // Only these six well-known folders sit under the root, unlike a Graph mailbox, which also
        // has others such as Outbox and Conversation History; any other well-known name, outbox
        // included, gives 404 ErrorItemNotFound here.
        foreach (var (wellKnown, name) in new[] { ("inbox", "Inbox"), ("drafts", "Drafts"), ("sentitems", "Sent Items"),
            ("deleteditems", "Deleted Items"), ("junkemail", "Junk Email"), ("archive", "Archive") })
            Folders.Add(new MailFolder(Graph.NewId(), name, Folders[0].Id, wellKnown));
    }
}

internal sealed class Graph
{
    public static readonly JsonSerializerOptions Options = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly Dictionary<string, Mailbox> boxes = new(StringComparer.OrdinalIgnoreCase);

    public static string NewId() => Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('/', '_').Replace('+', '-');
    public static Reply Error(int status, string code, string message)
        => new(status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });
    private static GraphError NotFound() => new(404, "ErrorItemNotFound", "The specified object was not found in the store.");

    /// <summary>A user's mailbox by address; a bare user name gets @localhost.</summary>
    private Mailbox Box(string user)
    {
        var address = user.Contains('@') ? user : user + "@localhost";
        if (!boxes.TryGetValue(address, out var box)) boxes[address] = box = new Mailbox();
        return box;
    }

    public Reply Handle(string user, string method, string[] path, IQueryCollection query, string url, byte[] body, string? contentType)
    {
        var box = Box(user);
        JsonObject Json() => JsonNode.Parse(body) as JsonObject ?? throw new GraphError(400, "BadRequest", "A JSON object was expected.");
        Reply List(IEnumerable<JsonObject> items) => Page(items, query, url);
        return (method, path) switch
        {
            ("GET", ["contactFolders"]) => List(ContactFolders(box, box.ContactsRoot)),
            ("POST", ["contactFolders"]) => CreateContactFolder(box, box.ContactsRoot, Json()),
            ("GET", ["contactFolders", var id]) => new(200, Select(ContactFolder(box, id), query)),
            ("PATCH", ["contactFolders", var id]) => new(200, Update(ContactFolder(box, id), Json(), "displayName")),
            ("DELETE", ["contactFolders", var id]) => DeleteContactFolder(box, ContactFolder(box, id)),
            ("GET", ["contactFolders", var id, "childFolders"]) => List(ContactFolders(box, Id(ContactFolder(box, id)))),
            ("GET", ["contactFolders", var id, "contacts"]) => List(ContactsIn(box, Id(ContactFolder(box, id)))),
            ("POST", ["contactFolders", var id, "contacts"]) => CreateContact(box, Id(ContactFolder(box, id)), Json()),
            ("GET", ["contacts"]) => List(ContactsIn(box, box.ContactsRoot)),
            ("POST", ["contacts"]) => CreateContact(box, box.ContactsRoot, Json()),
            ("GET", ["contacts", var id]) => new(200, Select(Contact(box, id), query)),
            ("PATCH", ["contacts", var id]) => new(200, Update(Contact(box, id), Json(), null)),
            ("DELETE", ["contacts", var id]) => DeleteContact(box, Contact(box, id)),
            ("GET", ["contacts", var id, "photo", "$value"]) => box.Photos.TryGetValue(Id(Contact(box, id)), out var photo)
                ? new(200, Bytes: photo.Bytes, Type: photo.Type)
                : Error(404, "ImageNotFound", "The photo wasn't found."),
            ("PUT", ["contacts", var id, "photo", "$value"]) => PutPhoto(box, Contact(box, id), body, contentType),
            ("DELETE", ["contacts", var id, "photo", "$value"]) => Done(box.Photos.Remove(Id(Contact(box, id)))),

            ("GET", ["mailFolders"]) => List(MailFolders(box, Folder(box, "msgfolderroot"))),
            ("GET", ["mailFolders", var id]) => new(200, Select(FolderJson(box, Folder(box, id)), query)),
            ("GET", ["mailFolders", var id, "childFolders"]) => List(MailFolders(box, Folder(box, id))),
            ("GET", ["mailFolders", var id, "messages"]) => List(Messages(box, Folder(box, id), query)),
            ("GET", ["messages", var id, "$value"]) => new(200, Bytes: Message(box, id).Mime, Type: "text/plain"),
            ("PATCH", ["messages", var id]) => new(200, UpdateMessage(Message(box, id), Json())),
            ("POST", ["messages", var id, "move"]) => Move(box, Message(box, id), Json()),
            ("DELETE", ["messages", var id]) => Done(box.Messages.Remove(Message(box, id))),
            ("POST", ["messages"]) => new(201, MessageJson(Deliver(box, "drafts", Mime(body), true, true))),
            ("POST", ["sendMail"]) => Send(box, user, Mime(body)),
            _ => Error(400, "BadRequest", $"The stand-in doesn't serve {method} /me/{string.Join('/', path)}.")
        };
    }

    private static Reply Done(bool _) => new(204);
    private static Reply DeleteContact(Mailbox box, JsonObject contact)
        => Done(box.Contacts.Remove(contact) | box.Photos.Remove(Id(contact)));
    private static string Id(JsonObject o) => o["id"]!.GetValue<string>();

    /// <summary>One page of a list, honouring $top, $skip, $count and $select, with the next page as an absolute link.</summary>
    private static Reply Page(IEnumerable<JsonObject> items, IQueryCollection query, string url)
    {
        // $filter and $orderby are not read here, unlike Graph, which applies them; every item is
        // listed, in the order its caller gives: messages newest first, contacts and folders in
        // the order they were made.
        var all = items.ToList();
        int skip = int.TryParse(query["$skip"], out var s) ? s : 0, top = int.TryParse(query["$top"], out var t) ? t : 10;
        var page = new JsonObject { ["value"] = new JsonArray(all.Skip(skip).Take(top).Select(o => (JsonNode)Select(o, query)).ToArray()) };
        if (query["$count"] == "true") page["@odata.count"] = all.Count;
        if (skip + top < all.Count)
            page["@odata.nextLink"] = url + QueryString.Create(query.Where(q => q.Key != "$skip")
                .Select(q => KeyValuePair.Create(q.Key, (string?)q.Value.ToString()))
                .Append(KeyValuePair.Create("$skip", (string?)(skip + top).ToString())));
        return new(200, page);
    }

    private static JsonObject Select(JsonObject o, IQueryCollection query)
    {
        if (query["$select"].ToString() is not { Length: > 0 } select) return (JsonObject)o.DeepClone();
        var keep = select.Split(',').Append("id").ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new JsonObject(o.Where(p => keep.Contains(p.Key)).Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())));
    }

    /// <summary>Sets the given properties (a blank or null value clears one) and gives the item a new changeKey.</summary>
    private static JsonObject Update(JsonObject target, JsonObject changes, string? only)
    {
        foreach (var (name, value) in changes)
        {
            if (name is "id" or "changeKey" or "parentFolderId" or "createdDateTime" or "lastModifiedDateTime") continue;
            if (only is not null && name != only) throw new GraphError(400, "ErrorInvalidProperty", $"{name} can't be set here.");
            target[name] = value?.DeepClone();
        }
        target["changeKey"] = NewId();
        target["lastModifiedDateTime"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        return (JsonObject)target.DeepClone();
    }

    // --- contacts ---

    private static IEnumerable<JsonObject> ContactFolders(Mailbox box, string parent)
        => box.ContactFolders.Where(f => f["parentFolderId"]!.GetValue<string>() == parent);

    private static JsonObject ContactFolder(Mailbox box, string id)
        => box.ContactFolders.FirstOrDefault(f => Id(f) == id) ?? throw NotFound();

    private static Reply CreateContactFolder(Mailbox box, string parent, JsonObject json)
    {
        var name = json["displayName"]?.GetValue<string>() is { Length: > 0 } n ? n
            : throw new GraphError(400, "ErrorInvalidParameter", "A folder needs a displayName.");
        if (ContactFolders(box, parent).Any(f => f["displayName"]!.GetValue<string>() == name))
            throw new GraphError(409, "ErrorFolderExists", "A folder with the specified name already exists.");
        var folder = new JsonObject { ["id"] = NewId(), ["displayName"] = name, ["parentFolderId"] = parent };
        box.ContactFolders.Add(folder);
        return new(201, folder.DeepClone());
    }

    private static Reply DeleteContactFolder(Mailbox box, JsonObject folder)
    {
        foreach (var child in ContactFolders(box, Id(folder)).ToList()) DeleteContactFolder(box, child);
        box.Contacts.RemoveAll(c => c["parentFolderId"]!.GetValue<string>() == Id(folder));
        box.ContactFolders.Remove(folder);
        return new(204);
    }

    private static IEnumerable<JsonObject> ContactsIn(Mailbox box, string folder)
        => box.Contacts.Where(c => c["parentFolderId"]!.GetValue<string>() == folder);

    private static JsonObject Contact(Mailbox box, string id)
        => box.Contacts.FirstOrDefault(c => Id(c) == id) ?? throw NotFound();

    private static Reply CreateContact(Mailbox box, string folder, JsonObject json)
    {
        var contact = new JsonObject
        {
            ["id"] = NewId(), ["parentFolderId"] = folder, ["createdDateTime"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
        };
        box.Contacts.Add(contact);
        return new(201, Update(contact, json, null));
    }

    private static Reply PutPhoto(Mailbox box, JsonObject contact, byte[] body, string? contentType)
    {
        if (body.Length == 0) throw new GraphError(400, "ErrorInvalidRequest", "The photo is empty.");
        box.Photos[Id(contact)] = (body, contentType?.Split(';')[0] is { Length: > 0 } type ? type : "image/jpeg");
        contact["changeKey"] = NewId();
        return new(200);
    }

    // --- mail ---

    private static MailFolder Folder(Mailbox box, string idOrName)
        => box.Folders.FirstOrDefault(f => f.Id == idOrName || string.Equals(f.WellKnown, idOrName, StringComparison.OrdinalIgnoreCase))
           ?? throw NotFound();

    private static IEnumerable<JsonObject> MailFolders(Mailbox box, MailFolder parent)
        => box.Folders.Where(f => f.Parent == parent.Id).Select(f => FolderJson(box, f));

    private static JsonObject FolderJson(Mailbox box, MailFolder f) => new()
    {
        ["id"] = f.Id, ["displayName"] = f.Name, ["parentFolderId"] = f.Parent,
        ["childFolderCount"] = box.Folders.Count(c => c.Parent == f.Id),
        ["unreadItemCount"] = box.Messages.Count(m => m.Folder == f.Id && !m.IsRead),
        ["totalItemCount"] = box.Messages.Count(m => m.Folder == f.Id),
        ["isHidden"] = false
    };

    /// <summary>A folder's messages, newest first; a $search phrase keeps those whose subject, people or text hold it.</summary>
    private static IEnumerable<JsonObject> Messages(Mailbox box, MailFolder folder, IQueryCollection query)
    {
        // The $search phrase, with its quotes trimmed, is matched as one literal substring of the
        // subject, From, To and text body. Graph reads it as a KQL query instead, so a property
        // term such as from:name is looked for here exactly as written.
        var search = query["$search"].ToString().Trim('"');
        return box.Messages.Where(m => m.Folder == folder.Id).Reverse().OrderByDescending(m => m.Received)
            .Where(m => search.Length == 0 || new[] { m.Parsed.Subject, m.Parsed.From.ToString(), m.Parsed.To.ToString(), m.Parsed.TextBody }
                .Any(text => text?.Contains(search, StringComparison.OrdinalIgnoreCase) == true))
            .Select(MessageJson);
    }

    private static Message Message(Mailbox box, string id) => box.Messages.FirstOrDefault(m => m.Id == id) ?? throw NotFound();

    private static JsonObject MessageJson(Message m)
    {
        static JsonObject Recipient(MailboxAddress a) => new() { ["emailAddress"] = new JsonObject { ["name"] = a.Name ?? "", ["address"] = a.Address } };
        var text = m.Parsed.TextBody ?? m.Parsed.HtmlBody ?? "";
        // A message has only this fixed set of properties. Graph's default message also carries
        // body, ccRecipients, bccRecipients, replyTo and changeKey, among others; here these are
        // missing even when $select names them.
        return new JsonObject
        {
            ["id"] = m.Id, ["parentFolderId"] = m.Folder, ["subject"] = m.Parsed.Subject ?? "",
            ["from"] = m.Parsed.From.Mailboxes.FirstOrDefault() is { } from ? Recipient(from) : null,
            ["toRecipients"] = new JsonArray(m.Parsed.To.Mailboxes.Select(a => (JsonNode)Recipient(a)).ToArray()),
            ["receivedDateTime"] = m.Received.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["bodyPreview"] = text.Length > 255 ? text[..255] : text,
            ["isRead"] = m.IsRead, ["isDraft"] = m.IsDraft,
            ["flag"] = new JsonObject { ["flagStatus"] = m.FlagStatus },
            ["hasAttachments"] = m.Parsed.Attachments.Any(),
            ["internetMessageId"] = m.Parsed.MessageId is { } messageId ? "<" + messageId + ">" : null
        };
    }

    private static JsonObject UpdateMessage(Message m, JsonObject json)
    {
        // Only isRead and flag.flagStatus are applied; any other property in the PATCH body, such
        // as categories or importance, is ignored and the reply is still 200. Graph sets those
        // properties instead.
        if (json["isRead"] is { } read) m.IsRead = read.GetValue<bool>();
        if (json["flag"]?["flagStatus"]?.GetValue<string>() is { } status)
            m.FlagStatus = status is "flagged" or "notFlagged" or "complete" ? status
                : throw new GraphError(400, "ErrorInvalidRequest", "flagStatus is notFlagged, flagged or complete.");
        return MessageJson(m);
    }

    /// <summary>Moves a message; like Graph, the moved copy gets a new id.</summary>
    private static Reply Move(Mailbox box, Message m, JsonObject json)
    {
        m.Folder = Folder(box, json["destinationId"]?.GetValue<string>() ?? throw new GraphError(400, "ErrorInvalidRequest", "destinationId is missing.")).Id;
        m.Id = NewId();
        return new(201, MessageJson(m));
    }

    /// <summary>The MIME message of a sendMail or create-message body: the message as base64 text.</summary>
    private static byte[] Mime(byte[] body)
    {
        try { return Convert.FromBase64String(Encoding.ASCII.GetString(body)); }
        catch (FormatException) { throw new GraphError(400, "ErrorMimeContentInvalidBase64String", "The MIME content is not valid base64."); }
    }

    private static Message Deliver(Mailbox box, string folder, byte[] mime, bool isRead, bool isDraft)
    {
        var message = new Message(Folder(box, folder).Id, mime, isRead, isDraft);
        box.Messages.Add(message);
        return message;
    }

    /// <summary>Keeps a copy in the sender's Sent Items and puts one in the Inbox of every recipient, without the Bcc line.</summary>
    private Reply Send(Mailbox box, string user, byte[] mime)
    {
        var message = MimeMessage.Load(new MemoryStream(mime));
        if (message.To.Count + message.Cc.Count + message.Bcc.Count == 0)
            throw new GraphError(400, "ErrorInvalidRecipients", "At least one recipient isn't valid.");
        if (message.From.Count == 0) message.From.Add(MailboxAddress.Parse(user.Contains('@') ? user : user + "@localhost"));
        var recipients = message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(message.Bcc.Mailboxes).Select(a => a.Address).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        Deliver(box, "sentitems", Bytes(message), true, false);
        message.Bcc.Clear();
        foreach (var address in recipients) Deliver(Box(address), "inbox", Bytes(message), false, false);
        return new(202);
    }

    private static byte[] Bytes(MimeMessage message)
    {
        using var stream = new MemoryStream();
        message.WriteTo(stream);
        return stream.ToArray();
    }
}
