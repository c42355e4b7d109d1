using Mail.Core.Protocols;
using MimeKit;
using IxvaRen.Secrets;
using IxvaRen.SignIn;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Mail.Core;

/// <summary>
/// Mailbox-specific things shared by every protocol. Nothing to do with how a
/// message gets there.
/// </summary>
internal static class MailCommon
{
    public static FolderRole RoleFromName(string name)
        => name.Trim().ToLowerInvariant() switch
        {
            "inbox" => FolderRole.Inbox,
            "draft" or "drafts" => FolderRole.Drafts,
            "sent" or "sent items" or "sent messages" or "sent mail" => FolderRole.Sent,
            "archive" or "archives" or "all mail" => FolderRole.Archive,
            "junk" or "spam" or "junk email" or "bulk mail" or "junk e-mail" => FolderRole.Junk,
            "trash" or "deleted items" or "deleted" or "deleted messages" or "bin" => FolderRole.Trash,
            _ => FolderRole.Other
        };

    /// <summary>Special folders first, then everything else.</summary>
    /// <remarks>
    /// Only the first folder of each role keeps it; any later folder with the
    /// same role is treated as an ordinary one.
    /// </remarks>
    public static IReadOnlyList<MailFolder> Order(IEnumerable<MailFolder> folders)
    {
        var seen = new HashSet<FolderRole>();
        // Roles are claimed in the input order: with two "Sent" folders, the second becomes Other
        // and sorts among the rest.
        var list = folders.Select(f => f.Role == FolderRole.Other || seen.Add(f.Role) ? f : f with { Role = FolderRole.Other }).ToList();

        // Sorted by the FolderRole enum's declared order, which therefore sets the order of
        // special folders on screen.
        var top = list.Where(f => f.Role != FolderRole.Other && f.Depth == 0).OrderBy(f => f.Role).ToList();
        // Except relies on record equality; the renamed copies made above are the same instances
        // in list, so they compare as expected.
        var rest = list.Except(top).OrderBy(f => f.Path, StringComparer.CurrentCultureIgnoreCase).ToList();

        // A special folder filed under another folder still goes to the top.
        foreach (var stray in rest.Where(f => f.Role != FolderRole.Other).ToList())
        {
            rest.Remove(stray);
            // Depth is reset so the moved folder is not drawn indented under a parent it no longer
            // follows.
            top.Add(stray with { Depth = 0 });
        }

        var ordered = new List<MailFolder>();
        // Sorted again because strays were appended after the top-level special folders.
        ordered.AddRange(top.OrderBy(f => f.Role));
        ordered.AddRange(rest);
        return ordered.AsReadOnly();
    }

    public static MessageSummary FromMime(MimeMessage message, Guid accountId, string folderId,
        string id, bool read, bool flagged, bool answered = false) =>
        new()
        {
            AccountId = accountId,
            FolderId = folderId,
            Id = id,
            Subject = message.Subject ?? string.Empty,
            // The first sender's mailbox; empty when there is none.
            FromName = message.From.Mailboxes.FirstOrDefault()?.Name ?? string.Empty,
            FromAddress = message.From.Mailboxes.FirstOrDefault()?.Address ?? string.Empty,
            To = string.Join(", ", message.To.Mailboxes.Select(m => string.IsNullOrEmpty(m.Name) ? m.Address : m.Name)),
            Date = message.Date == DateTimeOffset.MinValue ? DateTimeOffset.Now : message.Date,
            Preview = Preview.FromMessage(message, 200),
            IsRead = read,
            IsFlagged = flagged,
            IsAnswered = answered,
            HasAttachments = message.Attachments.Any(),
            MessageId = message.MessageId ?? string.Empty
        };

    /// <summary>A separate copy of the message, written out and read back.</summary>
    public static MimeMessage Clone(MimeMessage message)
    {
        // Writing out and parsing back gives a copy that shares no parts with the original, so
        // changing one leaves the other as it was.
        using var stream = new MemoryStream();
        message.WriteTo(stream);
        stream.Position = 0;
        return MimeMessage.Load(stream);
    }
}

/// <summary>Builds the right account for how a mailbox connects.</summary>
public sealed class MailAccountFactory(AppDataStore store, ISecretStore secrets, GraphAuth graph, HttpClient http, OAuthService? oauth = null)
{
    public GraphAuth Graph => graph;
    public OAuthService? OAuth => oauth;
    public ISecretStore Secrets => secrets;
    public HttpClient Http => http;

    public IMailAccount Create(AccountSettings settings)
        => Create(settings, secrets);

    /// <summary>With a different store, for signing in with a password that has not been saved.</summary>
    public IMailAccount Create(AccountSettings settings, ISecretStore withSecrets)
    {
        // POP3 alone gets a local directory, since its folders live on this computer rather than
        // the server.
        return settings.Kind switch
        {
            AccountKind.Imap => new ImapAccount(settings, new Credentials(withSecrets, oauth)),
            AccountKind.Pop3 => new Pop3Account(settings, new Credentials(withSecrets, oauth), store.AccountDirectory(settings.Id)),
            AccountKind.ExchangeOnline => new GraphAccount(settings, graph, http),
            AccountKind.ExchangeServer => new EwsAccount(settings, withSecrets),
            _ => throw new ArgumentOutOfRangeException(nameof(settings))
        };
    }

    public async Task ForgetAsync(AccountSettings settings)
    {
        // Removes every secret under the account's prefix, so any key added later under that
        // prefix goes too.
        secrets.RemovePrefix(SecretKeys.Prefix(settings.Id));
        oauth?.Forget(settings.Id);

        if (settings.Kind == AccountKind.ExchangeOnline)
            await graph.SignOutAsync(settings);

        // Local data is deleted last, after the credentials and sign-in have been cleared.
        store.DeleteAccountData(settings.Id);
    }
}
