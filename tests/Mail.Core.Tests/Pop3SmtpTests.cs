/*
 * Runs the incoming and outgoing paths against the local servers set up in Servers. A POP3 account
 * downloads seeded mail into its local store, first leaving it on the server and then not. An IMAP
 * account sends a reply over SMTP and finds it threaded in Inbox and Sent. Both account kinds
 * report a refused password. Each test marks its mail with a fresh GUID tag, so listings and
 * searches in shared mailboxes match only that test's messages.
 */
using IxvaRen;
using Mail.Core;
using MimeKit;
using Xunit;

namespace Mail.Core.Tests;

/// <summary>
/// The "servers" collection turns off parallel runs, because a POP3 pass empties a mailbox that
/// other tests read.
/// </summary>
[Collection("servers")]
public class Pop3SmtpTests
{
    /// <summary>
    /// Shorthand for the token passed to every account call; these tests never cancel.
    /// </summary>
    static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// Finds the Inbox by role, lists its first 500 messages from index 0 and keeps those whose
    /// subject starts with the tag. The POP3 test relies on each call making a fresh download pass.
    /// </summary>
    static async Task<List<MessageSummary>> Tagged(IMailAccount mail, string tag)
    {
        var inbox = (await mail.GetFoldersAsync(None)).Single(f => f.Role == FolderRole.Inbox);
        return (await mail.GetMessagesAsync(inbox, 0, 500, None)).Messages.Where(m => m.Subject.StartsWith(tag)).ToList();
    }

    [Fact]
    public async Task Pop3DownloadsIntoLocalStoreLeavingOnServerOrNot()
    {
        var tag = Servers.Tag();
        Servers.Seed("carol", Servers.Message(tag + " a"), Servers.Message(tag + " b"));
        var settings = Servers.Account(AccountKind.Pop3, "carol");
        await using var mail = Servers.Open(settings);

        // Left on the server: a second pass downloads nothing twice.
        Assert.Equal(2, (await Tagged(mail, tag)).Count);
        var stored = await Tagged(mail, tag);
        Assert.Equal(2, stored.Count);
        var inbox = (await mail.GetFoldersAsync(None))[0];
        // The message read back from the local store keeps the subject it was seeded with.
        Assert.Equal(tag + " a", (await mail.GetMessageAsync(inbox, stored.Single(m => m.Subject.EndsWith(" a")).Id, None)).Subject);
        // A second account gets its own temporary data folder from Servers.Open, so its count of 2
        // can only come from mail still on the server.
        await using (var other = Servers.Open(Servers.Account(AccountKind.Pop3, "carol")))
            Assert.Equal(2, (await Tagged(other, tag)).Count);

        // Not left on the server: the next pass removes them there, the local copies stay.
        settings.Pop3LeaveOnServer = false;
        Assert.Equal(2, (await Tagged(mail, tag)).Count);
        // Another fresh account now finds none, so the previous pass deleted them on the server.
        await using (var other = Servers.Open(Servers.Account(AccountKind.Pop3, "carol")))
            Assert.Empty(await Tagged(other, tag));
    }

    [Fact]
    public async Task SentReplyArrivesOverImapThreadedAndLandsInSent()
    {
        var tag = Servers.Tag();
        var settings = Servers.Account(AccountKind.Imap, "alice");
        await using var mail = Servers.Open(settings);
        var original = Servers.Message(tag);
        var draft = MessageComposer.Create(ComposeMode.Reply, settings, original);

        await mail.SendAsync(MessageComposer.Build(draft, settings));

        var folders = await mail.GetFoldersAsync(None);
        var inbox = folders.Single(f => f.Role == FolderRole.Inbox);
        var received = Assert.Single(await mail.SearchAsync(inbox, tag, 10, None));
        Assert.Equal("Re: " + tag, received.Subject);
        var message = await mail.GetMessageAsync(inbox, received.Id, None);
        // For threading, In-Reply-To and a one-item References list both hold the original's
        // Message-ID.
        Assert.Equal(original.MessageId, message.InReplyTo);
        Assert.Equal([original.MessageId], message.References);
        Assert.Equal("carol@example.org", message.To.Mailboxes.Single().Address);
        Assert.Single(await mail.SearchAsync(folders.Single(f => f.Role == FolderRole.Sent), tag, 10, None));
    }

    [Theory]
    [InlineData(AccountKind.Imap)]
    [InlineData(AccountKind.Pop3)]
    public async Task AccountTestReportsRefusedPasswordInFriendlyWords(AccountKind kind)
    {
        // The password given here replaces the default of user name plus "pw", so the incoming
        // server refuses the login for both kinds.
        await using var mail = Servers.Open(Servers.Account(kind, "carol"), password: "wrong");
        var e = await Assert.ThrowsAsync<AppException>(() => mail.TestAsync(None));
        Assert.StartsWith("Incoming server: The server didn't accept the user name or password.", e.Message);
    }
}
