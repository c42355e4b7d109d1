/*
 * Runs IMAP account operations against the mail server shared by the "servers" collection, seeding
 * messages through Servers.Seed. Every test puts a fresh Servers.Tag() in its subjects and filters
 * or searches by it. That way messages left in the same mailbox by other tests or earlier runs
 * don't disturb the counts. The tests cover folder roles and paging, flag changes, moves, deletes,
 * word search and replacing a saved draft.
 */
using Mail.Core;
using MimeKit;
using Xunit;

namespace Mail.Core.Tests;

/// <summary>
/// xUnit doesn't run tests of one collection in parallel, so tests sharing this collection don't
/// hit the mailbox at the same time.
/// </summary>
[Collection("servers")]
public class ImapTests
{
    static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task FoldersWithRolesPageAndRenderedMessage()
    {
        var tag = Servers.Tag();
        Servers.Seed("bob", Servers.Message(tag + " one", html: "<p>Hi <img src=\"https://track.example/p.gif\"></p>", attachment: true),
            Servers.Message(tag + " two"));
        await using var mail = Servers.Open(Servers.Account(AccountKind.Imap, "bob"));

        var folders = await mail.GetFoldersAsync(None);
        // The first six folders come in this role order with Inbox first, so folders[0] below is
        // the inbox.
        Assert.Equal([FolderRole.Inbox, FolderRole.Drafts, FolderRole.Sent, FolderRole.Archive, FolderRole.Junk, FolderRole.Trash],
            folders.Take(6).Select(f => f.Role));

        var page = await mail.GetMessagesAsync(folders[0], 0, 10, None);
        // The page total agrees with the folder count from the listing.
        Assert.Equal(folders[0].TotalCount, page.Total);
        // Mail that arrives while the folder is open shows on the next page read.
        Servers.Seed("bob", Servers.Message(tag + " three"));
        Assert.Equal(page.Total + 1, (await mail.GetMessagesAsync(folders[0], 0, 10, None)).Total);
        var mine = page.Messages.Where(m => m.Subject.StartsWith(tag)).ToList();
        // The page lists two before one, the reverse of the seeding order.
        Assert.Equal([tag + " two", tag + " one"], mine.Select(m => m.Subject));
        Assert.True(mine[1].HasAttachments);
        // mine[1] is "one", the message with the attachment, and mine[0] is "two".
        Assert.Equal(("carol@example.org", "Hello from the tests."), (mine[1].FromAddress, mine[0].Preview));

        var rendered = MessageRenderer.Render(await mail.GetMessageAsync(folders[0], mine[1].Id, None), new RenderOptions());
        // The remote image in the HTML of "one" is blocked under default options.
        Assert.True(rendered.HasBlockedContent);
        Assert.Contains("Hi", rendered.Html);
        Assert.Equal("notes.txt", Assert.Single(rendered.Attachments).FileName);
    }

    [Fact]
    public async Task FlagsMoveDeleteAndSearch()
    {
        var tag = Servers.Tag();
        Servers.Seed("bob", Servers.Message(tag + " keep"), Servers.Message(tag + " drop", text: "body word " + tag + "x"));
        await using var mail = Servers.Open(Servers.Account(AccountKind.Imap, "bob"));
        var folders = await mail.GetFoldersAsync(None);
        var (inbox, archive) = (folders.Single(f => f.Role == FolderRole.Inbox), folders.Single(f => f.Role == FolderRole.Archive));

        var found = await mail.SearchAsync(inbox, tag, 10, None);
        // The tag matches the subjects of both seeded messages.
        Assert.Equal(2, found.Count);
        var keep = found.Single(m => m.Subject.EndsWith("keep")).Id;
        var drop = found.Single(m => m.Subject.EndsWith("drop")).Id;
        // Every word has to match: only the body of "drop" holds the second one.
        Assert.Equal(drop, Assert.Single(await mail.SearchAsync(inbox, tag + " " + tag + "x", 10, None)).Id);

        await mail.SetReadAsync(inbox, [keep], true, None);
        await mail.SetFlaggedAsync(inbox, [keep], true, None);
        await mail.SetAnsweredAsync(inbox, keep, None);
        var after = (await mail.SearchAsync(inbox, tag, 10, None)).ToDictionary(m => m.Id);
        Assert.True(after[keep] is { IsRead: true, IsFlagged: true, IsAnswered: true });
        Assert.True(after[drop] is { IsRead: false, IsFlagged: false, IsAnswered: false });
        await mail.SetReadAsync(inbox, [keep], false, None);
        // Setting read to false clears the flag again.
        Assert.False((await mail.SearchAsync(inbox, tag + " keep", 10, None))[0].IsRead);

        await mail.MoveAsync(inbox, [keep], archive, None);
        await mail.DeleteAsync(inbox, [drop], None);
        // After the move and the delete neither message is left in the inbox, and only "keep"
        // turns up in archive.
        Assert.Empty(await mail.SearchAsync(inbox, tag, 10, None));
        Assert.Equal(tag + " keep", Assert.Single(await mail.SearchAsync(archive, tag, 10, None)).Subject);
    }

    [Fact]
    public async Task DraftIsSavedThenReplaced()
    {
        var tag = Servers.Tag();
        var settings = Servers.Account(AccountKind.Imap, "bob");
        await using var mail = Servers.Open(settings);
        var draft = new Draft { Subject = tag, Body = "first" };

        // requireRecipients: false lets a draft without recipients be built, and null means there
        // is no earlier draft to replace.
        var first = await mail.SaveDraftAsync(MessageComposer.Build(draft, settings, requireRecipients: false), null);
        draft.Body = "second";
        // Passing the first draft's id replaces it: one draft remains, under a new id, holding the
        // second body.
        var second = await mail.SaveDraftAsync(MessageComposer.Build(draft, settings, requireRecipients: false), first);

        var drafts = (await mail.GetFoldersAsync(None)).Single(f => f.Role == FolderRole.Drafts);
        var saved = Assert.Single(await mail.SearchAsync(drafts, tag, 10, None));
        Assert.Equal(second, saved.Id);
        Assert.NotEqual(first, second);
        Assert.Equal("second", MessageRenderer.PlainText(await mail.GetMessageAsync(drafts, saved.Id, None)).Trim());
    }
}
