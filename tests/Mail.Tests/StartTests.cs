/*
 * Tests that drive the mail view model through TestProgram against a dovecot server: adding
 * accounts, listing folders, restoring state after a restart, refusing a wrong password, reading a
 * multipart message, paging and filters, and a POP3 account. Each test runs inside app.Run with
 * its own TestProgram, disposed when the test ends. Messages are put on the server with Seed and
 * then located in the view model by FindAsync, using a subject built with Tag(). The tests share
 * the "mail" collection, so they run one at a time against the same mailboxes.
 */
using Mail.Core;
using Mail.ViewModels;
using Mail.Views;
using Xunit;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using static Mail.Tests.TestProgram;

namespace Mail.Tests;

/// <summary>Issue 9: accounts, folders, the message list and reading, against dovecot.</summary>
[Collection("mail")]
public class StartTests(AppSession app)
{
    [Fact]
    public Task AddAccountListsFoldersAndComesBackAfterRestart() => app.Run(async () =>
    {
        await using var p = new TestProgram();
        var account = await p.AddAccountAsync();
        Assert.Null(account.Error);
        // Adding the account lists its folders as mailboxes and selects the inbox, with no
        // separate open step.
        Assert.Contains(p.Vm.Mailboxes, n => n.Account == account && n.Folder?.Role == FolderRole.Inbox);
        Assert.Equal(FolderRole.Inbox, p.Vm.SelectedMailbox?.Folder?.Role);

        // The main window loads over the view model as App shows it.
        var window = new MainWindow { DataContext = p.Vm };
        // The window is shown so that its templates are applied and the visual tree holds the
        // buttons searched for next.
        window.Show();
        // The More menu, opened while no message is selected, offers Reply once one is.
        var more = window.GetVisualDescendants().OfType<Button>().Single(b => ToolTip.GetTip(b) as string == "More");
        // Raising Click directly opens the menu without pointer input, so the Reply item can be
        // looked up only after this.
        more.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var reply = window.GetVisualDescendants().OfType<MenuItem>().Single(m => m.Header as string == "Reply");
        Assert.False(reply.IsEffectivelyEnabled);
        string subject = "menu " + Tag();
        Seed("alice", Message(subject));
        // Only the selection changes here, and Reply's enabled state follows it without the menu
        // being reopened.
        p.Vm.SetSelection([await p.FindAsync(subject)]);
        Assert.True(reply.IsEffectivelyEnabled);
        window.Close();

        // Drafts is selected before shutdown, so the restarted view model is expected to restore
        // Drafts rather than the default inbox.
        await p.OpenAsync(account, FolderRole.Drafts);
        p.Vm.Shutdown();
        // Start builds a second view model over the same stored settings; its account list is
        // checked before StartAsync connects anything.
        var again = p.Start();
        Assert.Equal("alice@localhost", Assert.Single(again.Accounts).Settings.EmailAddress);
        await again.StartAsync();
        Assert.Contains(again.Mailboxes, n => n.Folder?.Role == FolderRole.Inbox);
        Assert.Equal(FolderRole.Drafts, again.SelectedMailbox?.Folder?.Role);
    });

    [Fact]
    public Task WrongPasswordShowsTheMessageAndAddsNothing() => app.Run(async () =>
    {
        await using var p = new TestProgram();
        p.Ui.User = "alice";
        p.Ui.Password = "wrong";
        // The command reads the user name and password from p.Ui, so the editor is answered
        // without a dialog.
        await p.Vm.AddAccountCommand.ExecuteAsync(null);
        Assert.Empty(p.Vm.Accounts);
        Assert.Contains("didn't accept the user name or password", p.Ui.LastEditor!.Error);
        // After a refused login the editor still offers to save the settings, even though no
        // account was added.
        Assert.True(p.Ui.LastEditor.CanSaveAnyway);
    });

    [Fact]
    public Task ReadsAMultipartMessageBlocksRemoteContentAndSavesTheAttachment() => app.Run(async () =>
    {
        await using var p = new TestProgram();
        var account = await p.AddAccountAsync();
        // Arrives while the inbox is open: Get Mail shows it.
        string subject = "read " + Tag();
        // The message is seeded after the account is added, so it arrives while the inbox is
        // already open.
        Seed("alice", Message(subject, attachment: true));
        var item = await p.FindAsync(subject);
        Assert.True(item.IsUnread);

        await p.ReadAsync(item);
        Assert.Null(p.Vm.Reader.Error);
        Assert.Contains("<b>there</b>", p.Vm.Reader.Html);
        // Remote content is blocked by default when a message is read.
        Assert.True(p.Vm.Reader.HasBlockedContent);
        var attachment = Assert.Single(p.Vm.Reader.Attachments);
        Assert.Equal("notes.txt", attachment.FileName);
        await p.Vm.SaveAttachmentCommand.ExecuteAsync(attachment);
        // p.Ui.Saved collects the bytes that the save command writes.
        Assert.Equal("some notes"u8.ToArray(), Assert.Single(p.Ui.Saved));
        // Mark read on open reaches the server.
        await Until(() => item.IsRead);
        // The server is queried directly through the account for the first 200 messages, bypassing
        // the view model's own list.
        var page = await account.Mail.GetMessagesAsync(item.Folder, 0, 200, CancellationToken.None);
        Assert.True(page.Messages.Single(m => m.Id == item.Summary.Id).IsRead);

        await p.Vm.LoadRemoteContentCommand.ExecuteAsync(null);
        Assert.False(p.Vm.Reader.HasBlockedContent);
    });

    [Fact]
    public Task FilterAndPaging() => app.Run(async () =>
    {
        await using var p = new TestProgram();
        string tag = Tag();
        // With PageSize + 5 messages the first page is full and 5 remain, so CanLoadMore must be
        // true.
        Seed("alice", Enumerable.Range(0, MainWindowViewModel.PageSize + 5).Select(i => Message($"page {tag} {i}")).ToArray());
        await p.AddAccountAsync();
        await p.Vm.GetMailCommand.ExecuteAsync(null);
        Assert.Equal(MainWindowViewModel.PageSize, p.Vm.Messages.Count);
        Assert.True(p.Vm.CanLoadMore);
        // Reading changes the folder's counts; the badge follows and the next page still comes.
        int unread = p.Vm.SelectedMailbox!.Unread;
        await p.ReadAsync(p.Vm.Messages[0]);
        await Until(() => p.Vm.Messages[0].IsRead);
        Assert.Equal(unread - 1, p.Vm.SelectedMailbox.Unread);
        await p.Vm.LoadMoreCommand.ExecuteAsync(null);
        Assert.True(p.Vm.Messages.Count > MainWindowViewModel.PageSize);
        // The mailbox may hold other messages as well, so only the tagged ones are counted: all
        // PageSize + 5 must be there after loading more.
        Assert.Equal(MainWindowViewModel.PageSize + 5, p.Vm.Messages.Count(m => m.Subject.StartsWith($"page {tag} ")));
        // Each key appears only once, so loading more after the counts changed added no
        // duplicates.
        Assert.Equal(p.Vm.Messages.Count, p.Vm.Messages.Select(m => m.Key).Distinct().Count());

        var first = p.Vm.Messages.First(m => m.Subject == $"page {tag} 0");
        var second = p.Vm.Messages.First(m => m.Subject == $"page {tag} 1");
        p.Vm.SetSelection([first, second]);
        await p.Vm.ToggleFlagCommand.ExecuteAsync(null);
        // Setting Filter updates Messages at once, so the assertions follow with no wait.
        p.Vm.Filter = MessageFilter.Flagged;
        Assert.Contains(first, p.Vm.Messages);
        Assert.All(p.Vm.Messages, m => Assert.True(m.IsFlagged));
        // The toggle acts on the two still-selected messages, leaving first read, so the Unread
        // filter drops it.
        await p.Vm.ToggleReadCommand.ExecuteAsync(null);
        p.Vm.Filter = MessageFilter.Unread;
        Assert.DoesNotContain(first, p.Vm.Messages);
        Assert.All(p.Vm.Messages, m => Assert.True(m.IsUnread));
        p.Vm.Filter = MessageFilter.All;
        Assert.Contains(first, p.Vm.Messages);
    });

    [Fact]
    public Task Pop3AccountDownloadsItsMessages() => app.Run(async () =>
    {
        await using var p = new TestProgram();
        string subject = "pop " + Tag();
        // The message is seeded before the POP3 account is added, so it is downloaded when the
        // account is added.
        Seed("bob", Message(subject));
        var account = await p.AddAccountAsync("bob", AccountKind.Pop3);
        Assert.Null(account.Error);
        await p.OpenAsync(account, FolderRole.Inbox);
        Assert.Contains(p.Vm.Messages, m => m.Subject == subject);
    });
}
