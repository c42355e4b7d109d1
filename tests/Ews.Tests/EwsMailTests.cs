/*
 * Tests the mail program's Exchange Server account against a local EWS server started for each
 * test with users alice and bob. Open fills in AccountSettings and passes them with the password
 * to the shared Servers.Open helper; Message builds a MIME message with a text body and one text
 * attachment. The first test sends to itself and then checks paging, reading, read and flag marks,
 * search, moves, deletion and drafts. The second checks that a wrong password and an address
 * without the EWS path are refused.
 */
using EwsServer;
using IxvaRen;
using Mail.Core;
using MimeKit;

namespace Ews.Tests;

/// <summary>Mail's Exchange Server account against the EWS stand-in (stubs/EwsServer), started for each test.</summary>
public class EwsMailTests
{
    static readonly CancellationToken None = CancellationToken.None;

    /// <summary>The account the way the program makes it: through the factory, its password in the store.</summary>
    static IMailAccount Open(EwsStandIn server, string user = "alice", string? password = null, string? url = null)
    {
        // The password defaults to the user name plus "pw", which matches the alice:alicepw and
        // bob:bobpw users the server is started with.
        var settings = new AccountSettings
        {
            Kind = AccountKind.ExchangeServer, FullName = user, EmailAddress = user + "@localhost",
            EwsUrl = url ?? server.EwsUrl.AbsoluteUri,
        };
        return Mail.Core.Tests.Servers.Open(settings, password ?? user + "pw");
    }

    static MimeMessage Message(string subject, params string[] to)
    {
        var body = new BodyBuilder { TextBody = "Hello from the tests." };
        // The attachment lets tests check HasAttachments and the file name read back.
        body.Attachments.Add("notes.txt", "some notes"u8.ToArray(), new ContentType("text", "plain"));
        var m = new MimeMessage { Subject = subject, Body = body.ToMessageBody(), Date = DateTimeOffset.Now };
        m.From.Add(new MailboxAddress("Alice", "alice@localhost"));
        foreach (var a in to) m.To.Add(MailboxAddress.Parse(a));
        // A fresh Message-ID lets the listed message be matched to the one that was sent.
        m.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId("localhost");
        return m;
    }

    [Fact]
    public async Task SentToSelfIsListedReadFlaggedMovedAndDeleted()
    {
        // Reuses EwsContactsTests.StartAsync, which starts the server over HTTPS with users alice
        // and bob.
        await using var server = await EwsContactsTests.StartAsync();
        await using var mail = Open(server);
        await mail.TestAsync(None);
        var folders = await mail.GetFoldersAsync(None);
        // Folders whose role is Other are dropped, and the named roles are compared in the order
        // the folders come back.
        Assert.Equal([FolderRole.Inbox, FolderRole.Drafts, FolderRole.Sent, FolderRole.Junk, FolderRole.Trash],
            folders.Select(f => f.Role).Where(r => r != FolderRole.Other));
        MailFolder Role(FolderRole r) => folders.Single(f => f.Role == r);

        var sent = Message("First", "alice@localhost", "Bob <bob@localhost>");
        await mail.SendAsync(sent, None);
        await mail.SendAsync(Message("Second", "alice@localhost"), None);

        // A page of size 1 at offset 0 gives "Second", the later message; offset 1 gives "First".
        var page = await mail.GetMessagesAsync(Role(FolderRole.Inbox), 0, 1, None);
        Assert.Equal(2, page.Total);
        Assert.Equal("Second", Assert.Single(page.Messages).Subject);
        var first = Assert.Single((await mail.GetMessagesAsync(Role(FolderRole.Inbox), 1, 10, None)).Messages);
        // Bob is listed by display name and alice by bare address; the Message-ID is compared with
        // its angle brackets trimmed.
        Assert.Equal(("First", "alice@localhost", "alice@localhost, Bob", false, true, sent.MessageId),
            (first.Subject, first.FromAddress, first.To, first.IsRead, first.HasAttachments, first.MessageId.Trim('<', '>')));
        // Both sends also land in Sent.
        Assert.Equal(2, (await mail.GetMessagesAsync(Role(FolderRole.Sent), 0, 10, None)).Total);
        // Only the first message was addressed to bob, so his first folder holds just that one.
        await using (var bob = Open(server, "bob"))
            Assert.Equal("First", Assert.Single((await bob.GetMessagesAsync((await bob.GetFoldersAsync(None))[0], 0, 10, None)).Messages).Subject);

        var read = await mail.GetMessageAsync(Role(FolderRole.Inbox), first.Id, None);
        Assert.Equal(("First", "Hello from the tests.", "notes.txt"), (read.Subject, read.TextBody!.Trim(), read.Attachments.Single().ContentDisposition!.FileName));

        await mail.SetReadAsync(Role(FolderRole.Inbox), [first.Id], true, None);
        await mail.SetFlaggedAsync(Role(FolderRole.Inbox), [first.Id], true, None);
        // "first hello" matches the subject and the body; "first nowhere" finds nothing, so a
        // message that matches only some words is not returned.
        var found = Assert.Single(await mail.SearchAsync(Role(FolderRole.Inbox), "first hello", 10, None));
        Assert.True(found is { IsRead: true, IsFlagged: true });
        Assert.Empty(await mail.SearchAsync(Role(FolderRole.Inbox), "first nowhere", 10, None));
        folders = await mail.GetFoldersAsync(None);
        // Two messages are in the inbox and only First is marked read, giving total 2 and unread
        // 1.
        Assert.Equal((2, 1), (Role(FolderRole.Inbox).TotalCount, Role(FolderRole.Inbox).UnreadCount));

        await mail.MoveAsync(Role(FolderRole.Inbox), [first.Id], Role(FolderRole.Junk), None);
        var moved = Assert.Single((await mail.GetMessagesAsync(Role(FolderRole.Junk), 0, 10, None)).Messages);
        Assert.Equal("First", moved.Subject);
        // After the move to Junk, one message is left in the inbox.
        Assert.Equal(1, (await mail.GetMessagesAsync(Role(FolderRole.Inbox), 0, 10, None)).Total);
        await mail.DeleteAsync(Role(FolderRole.Junk), [moved.Id], None);
        Assert.Equal(0, (await mail.GetMessagesAsync(Role(FolderRole.Junk), 0, 10, None)).Total);

        // A saved draft replaces the one it was edited from.
        var draft = await mail.SaveDraftAsync(Message("Draft one"), null, None);
        // Passing the earlier draft makes the new save replace it, so only "Draft two" remains.
        await mail.SaveDraftAsync(Message("Draft two"), draft, None);
        Assert.Equal("Draft two", Assert.Single((await mail.GetMessagesAsync(Role(FolderRole.Drafts), 0, 10, None)).Messages).Subject);
    }

    [Fact]
    public async Task WrongPasswordAndAddressWithoutTheEwsPathAreRefused()
    {
        await using var server = await EwsContactsTests.StartAsync();
        await using var wrong = Open(server, password: "nope");
        var refused = await Assert.ThrowsAsync<AppException>(() => wrong.TestAsync(None));
        Assert.True(refused.IsAuthentication);

        // Mail takes the EWS address as typed: a bare server address has no EWS behind it.
        await using var bare = Open(server, url: server.EwsUrl.GetLeftPart(UriPartial.Authority) + "/");
        var missing = await Assert.ThrowsAsync<AppException>(() => bare.TestAsync(None));
        // The error names the path that was tried, here "/".
        Assert.Contains("has no Exchange Web Services at /", missing.Message);
    }
}
