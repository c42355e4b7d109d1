/*
 * Presents a POP3 mailbox as a full account by pulling the server's single mailbox into a
 * LocalMailStore and serving every other operation from that store. Listing folders triggers the
 * download: it connects, fetches the messages whose UIDL is not yet recorded, marks them for
 * deletion when they are not to be left on the server, and then returns local folder counts.
 * Reading, flags, moves, deletes and drafts act only on local copies. Sending goes through SMTP
 * and then keeps a copy in the local Sent folder. A one-slot semaphore stops downloads from
 * overlapping.
 */
using System.IO;
using MailKit.Net.Pop3;
using MailKit.Security;
using MimeKit;
using IxvaRen;

namespace Mail.Core.Protocols;

/// <summary>
/// POP3: one folder on the server, downloaded into a local store whenever the folders
/// are listed. Everything else — reading, flags, moving, drafts, sent mail — is local.
/// </summary>
internal sealed class Pop3Account : IMailAccount
{
    public Pop3Account(AccountSettings settings, Credentials credentials, string directory)
    {
        Settings     = settings;
        _credentials = credentials;
        // The store lives in a "pop3" subdirectory, and the account id is stamped on every summary
        // it returns.
        _store       = new LocalMailStore(Path.Combine(directory, "pop3"), settings.Id);
    }

    public AccountSettings Settings { get; }

    private readonly LocalMailStore _store;
    private readonly Credentials _credentials;
    /// <summary>
    /// Without this, two overlapping folder listings could both fetch the same new message before
    /// either recorded its UIDL.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// The SMTP test runs only after the POP3 connection and sign-in succeed. POP3 failures get an
    /// "Incoming server:" prefix, while AppException and cancellation pass through unchanged.
    /// </summary>
    public async Task TestAsync(CancellationToken ct)
    {
        try
        {
            using var client = await ConnectAsync(ct);
            await client.DisconnectAsync(true, ct);
        }
        catch (Exception e) when (e is not AppException and not OperationCanceledException)
        {
            throw new AppException("Incoming server: " + MailErrors.Describe(e), e);
        }
        await Smtp.TestAsync(Settings, _credentials, ct);
    }

    // ---------------------------------------------------------------- reading

    public async Task<IReadOnlyList<MailFolder>> GetFoldersAsync(CancellationToken ct)
    {
        // Each folder listing contacts the server, and if the download throws, no folders are
        // returned.
        await DownloadAsync(ct);
        return _store.GetFolders();
    }

    private async Task DownloadAsync(CancellationToken ct)
    {
        // If cancelled while waiting, the slot was never taken, and the try block that releases it
        // has not started.
        await _gate.WaitAsync(ct);
        try
        {
            using var client = await ConnectAsync(ct);
            int count = await client.GetMessageCountAsync(ct);

            // With an empty mailbox the loop, deletion and UIDL pruning are all skipped.
            if (count > 0)
            {
                // The order is stable for as long as the session lasts, which is all that is needed.
                var uids = client.Capabilities.HasFlag(Pop3Capabilities.UIDL)
                         ? await client.GetMessageUidsAsync(ct)
                         : null;

                var toDelete = new List<int>();
                // i is the session's message index, and uids[i] is the UIDL of that same message.
                for (int i = 0; i < count; i++)
                {
                    ct.ThrowIfCancellationRequested();

                    var uid = uids?[i];
                    // A message already stored is never fetched again, but it is still marked for
                    // deletion when mail is not left on the server.
                    if (uid is not null && _store.WasDownloaded(uid))
                    {
                        if (!Settings.Pop3LeaveOnServer)
                            toDelete.Add(i);
                        continue;
                    }
                    // Without UIDL there is no way to tell a kept message from a new one, so
                    // in that case leaving them on the server would download everything forever.
                    if (uid is null && Settings.Pop3LeaveOnServer)
                        continue;

                    // With UIDL and leave-on-server set, only unseen messages are fetched. Without
                    // UIDL and with leave-on-server off, every message is fetched and then marked
                    // for deletion.
                    var message = await client.GetMessageAsync(i, ct);
                    // The message is stored, with its UIDL, before it is marked for deletion, so
                    // nothing is removed from the server before it exists locally.
                    _store.Add(message, "inbox", read: false, uidl: uid);

                    if (!Settings.Pop3LeaveOnServer)
                        toDelete.Add(i);
                }

                // Under POP3, marked deletions take effect only when the session ends with QUIT at
                // the DisconnectAsync below. If anything throws first, the client is disposed
                // without it.
                if (toDelete.Count > 0)
                    await client.DeleteMessagesAsync(toDelete, ct);

                // Let go of anything that has been taken off the server elsewhere.
                if (uids is not null && Settings.Pop3LeaveOnServer)
                    _store.KeepDownloaded(uids.ToHashSet());
            }

            await client.DisconnectAsync(true, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The caller owns the returned client. Any failure, including the empty-host check, disposes
    /// the client before rethrowing.
    /// </summary>
    private async Task<Pop3Client> ConnectAsync(CancellationToken ct)
    {
        var client = Tls.Checked(new Pop3Client { Timeout = 60_000 });
        try
        {
            var server = Settings.Incoming;
            if (server.Host.Length == 0)
                throw new AppException("No incoming (POP3) server is set for this account.");

            // Port 0 means the default: 995 for SSL/TLS, otherwise 110. For example, STARTTLS with
            // port 0 connects to 110 and then upgrades.
            int port = server.Port > 0 ? server.Port : server.Security == ConnectionSecurity.SslTls ? 995 : 110;
            await client.ConnectAsync(server.Host, port, Smtp.Options(server.Security), ct);
            await _credentials.AuthenticateAsync(client, Settings, outgoing: false, ct);
            return client;
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    public Task<MessagePage> GetMessagesAsync(MailFolder folder, int offset, int count, CancellationToken ct)
        => Task.FromResult(_store.GetMessages(folder.Id, offset, count));

    public Task<IReadOnlyList<MessageSummary>> SearchAsync(MailFolder folder, string query, int max, CancellationToken ct)
        => Task.FromResult(_store.Search(folder.Id, query, max));

    /// <summary>
    /// Runs the file read off the caller's thread; the token only stops it from starting.
    /// </summary>
    public Task<MimeMessage> GetMessageAsync(MailFolder folder, string id, CancellationToken ct)
        => Task.Run(() => _store.GetMessage(id), ct);

    /// <summary>
    /// The folder argument is unused, because store ids are unique across folders.
    /// </summary>
    public Task SetReadAsync(MailFolder folder, IReadOnlyList<string> ids, bool read, CancellationToken ct)
    {
        _store.Update(ids, m => m.Read = read);
        return Task.CompletedTask;
    }

    public Task SetFlaggedAsync(MailFolder folder, IReadOnlyList<string> ids, bool flagged, CancellationToken ct)
    {
        _store.Update(ids, m => m.Flagged = flagged);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sets the Answered flag to true; nothing here clears it.
    /// </summary>
    public Task SetAnsweredAsync(MailFolder folder, string id, CancellationToken ct)
    {
        _store.Update([id], m => m.Answered = true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only the entry's folder id changes. The destination id must be one of the store's folder ids
    /// for the message to show up in a folder listing.
    /// </summary>
    public Task MoveAsync(MailFolder folder, IReadOnlyList<string> ids, MailFolder destination, CancellationToken ct)
    {
        _store.Update(ids, m => m.Folder = destination.Id);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Removes the local copy outright rather than moving it to Trash. Its UIDL stays recorded, so
    /// it is not downloaded again.
    /// </summary>
    public Task DeleteAsync(MailFolder folder, IReadOnlyList<string> ids, CancellationToken ct)
    {
        _store.Delete(ids);
        return Task.CompletedTask;
    }

    // --------------------------------------------------------------- sending

    public async Task SendAsync(MimeMessage message, CancellationToken ct)
    {
        await Smtp.SendAsync(Settings, _credentials, message, ct);
        // The copy is stored only after the SMTP send returns, so a failed send leaves nothing in
        // Sent.
        _store.Add(message, "sent", read: true);
    }

    public Task<string> SaveDraftAsync(MimeMessage message, string? replacesId, CancellationToken ct)
    {
        // The new draft is saved before the old one is removed, so a failure in between leaves
        // both copies. Callers must use the returned id for the next save.
        var id = _store.Add(message, "drafts", read: true);
        if (replacesId is not null)
            _store.Delete([replacesId]);
        return Task.FromResult(id);
    }

    /// <summary>
    /// Nothing is held open, because each operation opens and closes its own connection.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
