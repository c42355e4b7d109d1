/*
 * Connects to one account's IMAP server and offers folder listing, paged message summaries,
 * search, flag changes, moves, deletes, sending and draft saving over that connection. Every
 * server operation goes through RunAsync, which holds a one-slot semaphore and gets a connected,
 * authenticated client from ConnectedAsync. If the first attempt fails with a connection-type
 * exception and the token is not cancelled, RunAsync resets the client and tries once more.
 * OpenAsync selects each folder read-write before any message work. The _roles map from folder
 * role to full name is shared state: GetFoldersAsync rebuilds it, AppendAsync fills it lazily and
 * adds folders it creates, and SaveDraftAsync and FolderIdFor read it.
 */
using System.Globalization;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MimeKit;
using IxvaRen;

namespace Mail.Core.Protocols;

/// <summary>An IMAP source of mail. The connection is opened lazily, kept for reuse, and
/// operations are serialised — a server holds only a few connections per account, and most
/// tolerate only one command at a time on each. If the connection is lost (and nobody
/// cancelled the operation), it's opened again transparently and the operation retried once.
/// Message ids are IMAP UIDs; folder ids are full folder names.</summary>
internal sealed class ImapAccount : IMailAccount, IAsyncDisposable
{
    /// <summary>
    /// Used for the SMTP test and send, and to authenticate again on every IMAP reconnect.
    /// </summary>
    private Credentials _credentials;
    /// <summary>
    /// One slot, held by RunAsync and DisposeAsync, so only one operation uses the connection at a
    /// time; the gate is not re-entrant, so code already inside RunAsync must not call another
    /// gated method.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Maps each detected role to the folder's full name; when two folders share a role, the one
    /// later in the ordered list wins because its write comes last.
    /// </summary>
    private readonly Dictionary<FolderRole, string> _roles = [];
    /// <summary>
    /// Null until the first successful connect, and again after Reset.
    /// </summary>
    private ImapClient? _client;

    /// <summary>
    /// BodyStructure lets ToSummary detect attachments, and PreviewText supplies the preview
    /// without downloading bodies.
    /// </summary>
    private const MessageSummaryItems SummaryItems = MessageSummaryItems.UniqueId | MessageSummaryItems.Flags |
        MessageSummaryItems.Envelope | MessageSummaryItems.InternalDate | MessageSummaryItems.PreviewText | MessageSummaryItems.BodyStructure;

    public ImapAccount(AccountSettings settings, Credentials credentials)
    {
        Settings = settings;
        _credentials = credentials;
    }

    public AccountSettings Settings { get; }

    // ----- testing -----

    public async Task TestAsync(CancellationToken ct)
    {
        try
        {
            // A no-op operation, so only connecting and authenticating are exercised.
            await RunAsync(_ => Task.FromResult(0), ct);
        }
        catch (Exception ex) when (ex is not AppException and not OperationCanceledException)
        {
            // Failures are prefixed as incoming-server errors; AppException and cancellation pass
            // through unwrapped, and the SMTP test below only runs after IMAP succeeds.
            throw new AppException("Incoming server: " + MailErrors.Describe(ex), ex);
        }

        await Smtp.TestAsync(Settings, _credentials, ct);
    }

    // ----- folders -----

    public Task<IReadOnlyList<MailFolder>> GetFoldersAsync(CancellationToken ct) => RunAsync(async client =>
    {
        // Without a personal namespace, folders are listed from the root with '/' as separator.
        var ns = client.PersonalNamespaces.Count > 0 ? client.PersonalNamespaces[0] : new FolderNamespace('/', string.Empty);
        // Unread and Count status are requested so ToFolder can fill in the counts.
        IList<IMailFolder> folders = await client.GetFoldersAsync(ns, StatusItems.Unread | StatusItems.Count, subscribedOnly: false, ct);
        var list = new List<MailFolder>();
        IMailFolder inbox = client.Inbox;
        // INBOX is fetched and given status separately so it always comes first, even when the
        // namespace listing omits it. The loop below then skips its duplicate.
        await inbox.StatusAsync(StatusItems.Unread | StatusItems.Count, ct);
        list.Add(ToFolder(inbox, ns));
        foreach (IMailFolder folder in folders)
        {
            // Placeholder entries that only exist as hierarchy parents are dropped.
            if (folder.Attributes.HasFlag(FolderAttributes.NonExistent)) continue;
            if (folder.FullName.Equals(inbox.FullName, StringComparison.OrdinalIgnoreCase)) continue;
            list.Add(ToFolder(folder, ns));
        }

        IReadOnlyList<MailFolder> ordered = MailCommon.Order(list);
        // Cleared first so roles of folders that have since disappeared or changed are not kept.
        _roles.Clear();
        foreach (MailFolder f in ordered.Where(f => f.Role != FolderRole.Other)) _roles[f.Role] = f.Id;
        return ordered;
    }, ct);

    private static MailFolder ToFolder(IMailFolder f, FolderNamespace ns)
    {
        // The first matching attribute wins, so a folder marked both Junk and Trash becomes Junk;
        // Archive and All both map to Archive, and only folders with none of these fall back to a
        // name guess.
        FolderRole role = f.Attributes switch
        {
            var a when a.HasFlag(FolderAttributes.Inbox) => FolderRole.Inbox,
            var a when a.HasFlag(FolderAttributes.Drafts) => FolderRole.Drafts,
            var a when a.HasFlag(FolderAttributes.Sent) => FolderRole.Sent,
            var a when a.HasFlag(FolderAttributes.Junk) => FolderRole.Junk,
            var a when a.HasFlag(FolderAttributes.Trash) => FolderRole.Trash,
            var a when a.HasFlag(FolderAttributes.Archive) || a.HasFlag(FolderAttributes.All) => FolderRole.Archive,
            _ => MailCommon.RoleFromName(f.Name),
        };
        // A folder whose full name is INBOX is the inbox whatever its attributes say.
        if (f.FullName.Equals("INBOX", StringComparison.OrdinalIgnoreCase)) role = FolderRole.Inbox;

        string path = f.FullName;
        // The namespace prefix is stripped before the depth count. With prefix "INBOX.", separator
        // '.' and full name "INBOX.Lists.News", the path becomes "Lists.News", the depth 1 and
        // Path "Lists/News".
        if (ns.Path.Length > 0 && path.StartsWith(ns.Path, StringComparison.Ordinal)) path = path[ns.Path.Length..];
        // A '\0' separator means a flat hierarchy, so every folder is at depth 0 and the path is
        // left as is.
        int depth = f.DirectorySeparator == '\0' ? 0 : path.Count(c => c == f.DirectorySeparator);
        return new MailFolder
        {
            Id = f.FullName,
            Name = role == FolderRole.Inbox ? "Inbox" : f.Name,
            Path = f.DirectorySeparator == '\0' ? path : path.Replace(f.DirectorySeparator, '/'),
            Depth = depth,
            Role = role,
            UnreadCount = f.Unread,
            TotalCount = f.Count,
            CanHoldMessages = !f.Attributes.HasFlag(FolderAttributes.NoSelect),
        };
    }

    // ----- messages -----

    /// <summary>Newest first by position in the folder; the bulk fetch yields lean summaries
    /// (flags, envelope, a preview from the server when it offers one).</summary>
    public Task<MessagePage> GetMessagesAsync(MailFolder folder, int offset, int count, CancellationToken ct) =>
        RunAsync(async client =>
        {
            // Polling makes the count below include mail that arrived since the folder was opened.
            IMailFolder imapFolder = await OpenAsync(client, folder.Id, ct, poll: true);
            // The caller's folder object is updated in place with the fresh counts.
            folder.TotalCount = imapFolder.Count;
            folder.UnreadCount = imapFolder.Unread;
            if (imapFolder.Count == 0 || offset >= imapFolder.Count) return new MessagePage([], imapFolder.Count);

            // Offsets count back from the newest index. With 100 messages, offset 0 and count 25,
            // this fetches 75–99; with offset 90, it fetches 0–9, giving only 10.
            int to = imapFolder.Count - 1 - offset;
            int from = Math.Max(0, to - count + 1);
            IList<IMessageSummary> page = await imapFolder.FetchAsync(from, to, SummaryItems, ct);
            // Highest index first, so the newest message leads the page.
            IReadOnlyList<MessageSummary> summaries = page.OrderByDescending(s => s.Index).Select(s => ToSummary(s, folder.Id)).ToList();
            return new MessagePage(summaries, imapFolder.Count);
        }, ct);

    /// <summary>A server-side body/subject/sender search, capped at max results, newest first.</summary>
    public Task<IReadOnlyList<MessageSummary>> SearchAsync(MailFolder folder, string query, int max, CancellationToken ct) =>
        RunAsync<IReadOnlyList<MessageSummary>>(async client =>
        {
            IMailFolder imapFolder = await OpenAsync(client, folder.Id, ct);
            SearchQuery? q = null;
            // Each word must match somewhere in subject, sender, recipients or body; the words are
            // ANDed, so "alice invoice" needs both words to appear.
            foreach (string word in query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                SearchQuery term = SearchQuery.SubjectContains(word).Or(SearchQuery.FromContains(word))
                    .Or(SearchQuery.ToContains(word)).Or(SearchQuery.BodyContains(word));
                q = q is null ? term : q.And(term);
            }

            // A blank or whitespace-only query returns nothing without asking the server.
            if (q is null) return [];
            IList<UniqueId> uids = await imapFolder.SearchAsync(q, ct);
            if (uids.Count == 0) return [];
            // The highest UIDs are taken as the newest when cutting the result down to max.
            List<UniqueId> newest = uids.OrderByDescending(u => u.Id).Take(max).ToList();
            IList<IMessageSummary> summaries = await imapFolder.FetchAsync(newest, SummaryItems, ct);
            // The final order is by Date, which can differ from the UID order used to choose the
            // messages.
            return summaries.Select(s => ToSummary(s, folder.Id)).OrderByDescending(s => s.Date).ToList();
        }, ct);

    private MessageSummary ToSummary(IMessageSummary s, string folderId)
    {
        // Only the first sender mailbox is shown; a missing envelope gives empty sender fields.
        MailboxAddress? from = s.Envelope?.From.Mailboxes.FirstOrDefault();
        var flags = s.Flags ?? MessageFlags.None;
        // Date falls back from the envelope date to the internal date, then to now. Recipients
        // show their name when it is non-empty, otherwise their address. HasAttachments needs the
        // fetched body structure.
        return new MessageSummary
        {
            AccountId = Settings.Id,
            FolderId = folderId,
            Id = s.UniqueId.Id.ToString(CultureInfo.InvariantCulture),
            Subject = s.Envelope?.Subject ?? string.Empty,
            FromName = from?.Name ?? string.Empty,
            FromAddress = from?.Address ?? string.Empty,
            To = string.Join(", ", s.Envelope?.To.Mailboxes.Select(m => m.Name is { Length: > 0 } ? m.Name : m.Address) ?? []),
            Date = s.Envelope?.Date ?? s.InternalDate ?? DateTimeOffset.Now,
            Preview = s.PreviewText is { } p ? Preview.FromText(p, 200) : string.Empty,
            IsRead = flags.HasFlag(MessageFlags.Seen),
            IsFlagged = flags.HasFlag(MessageFlags.Flagged),
            IsAnswered = flags.HasFlag(MessageFlags.Answered),
            HasAttachments = s.Body is not null && s.Attachments.Any(),
            MessageId = s.Envelope?.MessageId ?? string.Empty,
        };
    }

    /// <summary>The whole message — includes any attachments.</summary>
    public Task<MimeMessage> GetMessageAsync(MailFolder folder, string id, CancellationToken ct) =>
        RunAsync(async client => await (await OpenAsync(client, folder.Id, ct)).GetMessageAsync(Uid(id), ct), ct);

    // ----- changes -----

    public Task SetReadAsync(MailFolder folder, IReadOnlyList<string> ids, bool read, CancellationToken ct) =>
        StoreFlagsAsync(folder, ids, MessageFlags.Seen, read, ct);

    public Task SetFlaggedAsync(MailFolder folder, IReadOnlyList<string> ids, bool flagged, CancellationToken ct) =>
        StoreFlagsAsync(folder, ids, MessageFlags.Flagged, flagged, ct);

    /// <summary>
    /// Only sets the flag; nothing here clears Answered.
    /// </summary>
    public Task SetAnsweredAsync(MailFolder folder, string id, CancellationToken ct) =>
        StoreFlagsAsync(folder, [id], MessageFlags.Answered, true, ct);

    private Task StoreFlagsAsync(MailFolder folder, IReadOnlyList<string> ids, MessageFlags flag, bool set, CancellationToken ct) =>
        RunAsync(async client =>
        {
            IMailFolder f = await OpenAsync(client, folder.Id, ct);
            // Ids must be decimal UIDs; a non-numeric id makes uint.Parse throw, which is not
            // treated as a lost connection, so it is not retried.
            var uids = ids.Select(Uid).ToList();
            // Silent stores ask the server not to send back the updated flags.
            if (set) await f.AddFlagsAsync(uids, flag, silent: true, ct);
            else await f.RemoveFlagsAsync(uids, flag, silent: true, ct);
            return 0;
        }, ct);

    public Task MoveAsync(MailFolder folder, IReadOnlyList<string> ids, MailFolder destination, CancellationToken ct) =>
        RunAsync(async client =>
        {
            IMailFolder f = await OpenAsync(client, folder.Id, ct);
            // The destination is looked up by its full name, which is the folder id.
            IMailFolder d = await client.GetFolderAsync(destination.Id, ct);
            await f.MoveToAsync(ids.Select(Uid).ToList(), d, ct);
            return 0;
        }, ct);

    public Task DeleteAsync(MailFolder folder, IReadOnlyList<string> ids, CancellationToken ct) =>
        RunAsync(async client =>
        {
            IMailFolder f = await OpenAsync(client, folder.Id, ct);
            var uids = ids.Select(Uid).ToList();
            // Messages are marked Deleted first, so expunging them removes them for good.
            await f.AddFlagsAsync(uids, MessageFlags.Deleted, silent: true, ct);
            // With UIDPLUS only these UIDs are expunged; otherwise the whole folder is expunged,
            // which also removes any other messages there already marked Deleted.
            if (client.Capabilities.HasFlag(ImapCapabilities.UidPlus)) await f.ExpungeAsync(uids, ct);
            else await f.ExpungeAsync(ct);
            return 0;
        }, ct);

    // ----- sending -----

    /// <summary>Sends via SMTP, then (if the server doesn't itself keep a copy) appends the
    /// message to the account's Sent folder, created if need be.</summary>
    public async Task SendAsync(MimeMessage message, CancellationToken ct)
    {
        // If SMTP fails, the exception propagates and no copy is appended.
        await Smtp.SendAsync(Settings, _credentials, message, ct);
        if (Smtp.ServerSavesSentCopy(Settings)) return;
        // The wrapping message says the mail was sent, so the failure is not mistaken for a send
        // failure; cancellation passes through unwrapped.
        try { await AppendAsync(FolderRole.Sent, message, MessageFlags.Seen, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new AppException("The message was sent, but a copy couldn't be saved in Sent: " + MailErrors.Describe(ex), ex);
        }
    }

    /// <summary>Saves a draft in the Drafts folder, replacing the previous version if given
    /// its id. Returns the new id, or null if the server doesn't say.</summary>
    public async Task<string?> SaveDraftAsync(MimeMessage message, string? replacesId, CancellationToken ct)
    {
        // Drafts are appended marked Draft and Seen.
        UniqueId? uid = await AppendAsync(FolderRole.Drafts, message, MessageFlags.Draft | MessageFlags.Seen, ct);
        // The old draft is deleted only after the new one is stored, and only when a Drafts folder
        // is known; the delete takes the gate again as a separate operation.
        if (replacesId is not null && _roles.TryGetValue(FolderRole.Drafts, out string? drafts))
            await DeleteAsync(new MailFolder { Id = drafts, Name = "Drafts" }, [replacesId], ct);
        // Null when the append gives back no UID.
        return uid?.Id.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Null until the role has been found by a folder listing or an append.
    /// </summary>
    public string? FolderIdFor(FolderRole role) => _roles.GetValueOrDefault(role);

    private Task<UniqueId?> AppendAsync(FolderRole role, MimeMessage message, MessageFlags flags, CancellationToken ct) =>
        RunAsync(async client =>
        {
            // This runs while the gate is held, so the unlocked variant is used, and only when no
            // roles are known yet.
            if (_roles.Count == 0) await GetFoldersUnlockedAsync(client, ct);   // standard SPECIAL-USE flags first, then a name guess
            if (!_roles.TryGetValue(role, out string? id))
            {
                // A missing folder is created under the first personal namespace, named "Sent" for
                // the Sent role and "Drafts" for any other role.
                FolderNamespace ns = client.PersonalNamespaces.Count > 0 ? client.PersonalNamespaces[0] : new FolderNamespace('/', string.Empty);
                IMailFolder created = await client.GetFolder(ns).CreateAsync(role == FolderRole.Sent ? "Sent" : "Drafts", isMessageFolder: true, ct)
                    ?? throw new AppException($"Couldn't create a {role} folder on the server.");
                id = created.FullName;
                // Recorded so later appends reuse the created folder.
                _roles[role] = id;
            }

            IMailFolder folder = await client.GetFolderAsync(id, ct);
            return await folder.AppendAsync(message, flags, ct);
        }, ct);

    private async Task GetFoldersUnlockedAsync(ImapClient client, CancellationToken ct)
    {
        // (Inlines GetFoldersAsync's role detection without re-locking the semaphore.)
        FolderNamespace ns = client.PersonalNamespaces.Count > 0 ? client.PersonalNamespaces[0] : new FolderNamespace('/', string.Empty);
        // No status is requested because only roles are needed; existing entries are overwritten,
        // not cleared.
        IList<IMailFolder> folders = await client.GetFoldersAsync(ns, StatusItems.None, false, ct);
        foreach (MailFolder f in MailCommon.Order(folders.Select(folder => ToFolder(folder, ns))).Where(f => f.Role != FolderRole.Other))
            _roles[f.Role] = f.Id;
    }

    // ----- connection -----

    private static UniqueId Uid(string id) => new(uint.Parse(id, CultureInfo.InvariantCulture));

    private static async Task<IMailFolder> OpenAsync(ImapClient client, string id, CancellationToken ct, bool poll = false)
    {
        // INBOX is matched case-insensitively and served from the client's own inbox object.
        IMailFolder folder = id.Equals("INBOX", StringComparison.OrdinalIgnoreCase) ? client.Inbox : await client.GetFolderAsync(id, ct);
        // Every operation needs write access because flags, moves and expunges all change the
        // folder. An open read-only folder is reopened; for a listing, a folder already open is
        // polled, so its count takes in mail that arrived since.
        if (!folder.IsOpen || folder.Access != FolderAccess.ReadWrite) await folder.OpenAsync(FolderAccess.ReadWrite, ct);
        else if (poll) await client.NoOpAsync(ct);
        return folder;
    }

    private async Task<T> RunAsync<T>(Func<ImapClient, Task<T>> operation, CancellationToken ct)
    {
        // If cancelled while waiting, this throws before the try, so no unacquired slot is
        // released.
        await _gate.WaitAsync(ct);
        try
        {
            // Counts attempts so only the first failure is retried.
            int attempt = 0;
            while (true)
            {
                try
                {
                    // Each attempt asks again for a client, so after a reset a fresh connection is
                    // made.
                    ImapClient client = await ConnectedAsync(ct);
                    return await operation(client);
                }
                catch (Exception ex) when (attempt == 0 && IsConnectionLost(ex) && !ct.IsCancellationRequested)
                {
                    Reset();   // the connection had gone stale — reopen once and retry
                }
                // On the second attempt the catch filter no longer matches, so a repeated failure
                // propagates, as do non-connection exceptions on either attempt.
                attempt++;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Socket, stream and protocol failures, plus a client that is not connected, all count as a
    /// lost connection.
    /// </summary>
    private static bool IsConnectionLost(Exception ex) =>
        ex is IOException or ImapProtocolException or ServiceNotConnectedException or System.Net.Sockets.SocketException;

    private async Task<ImapClient> ConnectedAsync(CancellationToken ct)
    {
        // The cached client is reused only while both connected and authenticated; otherwise it is
        // discarded.
        if (_client is { IsConnected: true, IsAuthenticated: true }) return _client;
        Reset();
        var client = Tls.Checked(new ImapClient { Timeout = 60_000 });
        try
        {
            ServerSettings incoming = Settings.Incoming;
            if (incoming.Host.Length == 0) throw new AppException("No incoming (IMAP) server is set for this account.");
            // A port of zero or less picks the standard default: 993 for SSL/TLS, 143 otherwise.
            int port = incoming.Port > 0 ? incoming.Port : incoming.Security == ConnectionSecurity.SslTls ? 993 : 143;
            await client.ConnectAsync(incoming.Host, port, Smtp.Options(incoming.Security), ct);
            await _credentials.AuthenticateAsync(client, Settings, outgoing: false, ct);
            // The client is stored only after authentication succeeds; on failure it is disposed
            // and _client stays null.
            _client = client;
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    private void Reset()
    {
        ImapClient? old = _client;
        _client = null;
        // The field is cleared before disposal so it never points at a disposed client.
        old?.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        // Waits for any operation in progress, without a token, so disposal cannot interrupt a
        // command.
        await _gate.WaitAsync();
        try
        {
            if (_client is { IsConnected: true } c)
            {
                // A polite logout is tried for at most three seconds, and any error is ignored.
                try { await c.DisconnectAsync(quit: true).WaitAsync(TimeSpan.FromSeconds(3)); } catch { /* going away anyway */ }
            }

            // The client is disposed whether or not the logout worked.
            Reset();
        }
        finally
        {
            _gate.Release();
        }
    }
}
