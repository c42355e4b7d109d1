/*
 * Drives the main view model the way a person would, on a fresh data folder against the local IMAP
 * server, and checks each result where it matters. Mail actions are read back from the server
 * itself. The search box is tested for matches, no matches and clearing. Settings must survive a
 * restart on the same data folder. The panes must switch correctly in the compact layout. Each
 * test tags its subjects so it only sees its own mail in alice's shared mailbox.
 */
using System.Collections.Specialized;
using Mail.Core;
using Mail.ViewModels;
using Xunit;
using static Mail.Tests.TestProgram;

namespace Mail.Tests;

/// <summary>Issue 11: mark read, flag, archive, junk, move, delete, search, settings and the layout.</summary>
[Collection("mail")]
public class ActionTests(AppSession app)
{
    /// <summary>
    /// Asks the account's mail connection directly, bypassing the view model, so the results show
    /// server state. The Folder lookup assumes the account has a folder with that role.
    /// </summary>
    static async Task<List<MessageSummary>> OnServer(AccountViewModel account, FolderRole role, string tag) =>
        (await account.Mail.GetMessagesAsync(account.Folder(role)!, 0, 500, CancellationToken.None))
            .Messages.Where(m => m.Subject.Contains(tag)).ToList();

    [Fact]
    public Task EachActionIsSeenOnTheServer() => app.Run(async () =>
    {
        await using var p = new TestProgram();
        string tag = Tag();
        // Dated a minute ahead, so this one is the newest of the five seeded messages.
        var newest = Message($"act {tag} 0");
        newest.Date = DateTimeOffset.Now.AddMinutes(1);
        // TestProgram.Seed sleeps just over a second after writing so the server notices the new
        // files.
        Seed("alice", [newest, .. Enumerable.Range(1, 4).Select(i => Message($"act {tag} {i}"))]);
        var account = await p.AddAccountAsync();
        await p.Vm.GetMailCommand.ExecuteAsync(null);
        MessageItemViewModel Item(int i) => p.Vm.Messages.First(m => m.Subject == $"act {tag} {i}");
        var (a, b, c, d) = (Item(0), Item(1), Item(2), Item(3));
        // Nothing is selected yet, so Delete cannot run.
        Assert.False(p.Vm.DeleteCommand.CanExecute(null));

        p.Vm.SetSelection([a, b]);
        // Both toggles act on the whole selection, so a and b become read and flagged together.
        // The labels then offer the opposite action.
        await p.Vm.ToggleReadCommand.ExecuteAsync(null);
        await p.Vm.ToggleFlagCommand.ExecuteAsync(null);
        Assert.Equal("Mark as Unread", p.Vm.ReadToggleLabel);
        Assert.Equal("Unflag", p.Vm.FlagToggleLabel);
        var inbox = await OnServer(account, FolderRole.Inbox, tag);
        // Only messages 0 and 1 changed on the server; message 2 stays unread and unflagged.
        Assert.All(inbox.Where(m => m.Subject.EndsWith(" 0") || m.Subject.EndsWith(" 1")), m => Assert.True(m.IsRead && m.IsFlagged));
        Assert.All(inbox.Where(m => m.Subject.EndsWith(" 2")), m => Assert.False(m.IsRead || m.IsFlagged));

        p.Vm.SetSelection([a, b]);
        // A second read toggle on the same selection marks both unread again.
        await p.Vm.ToggleReadCommand.ExecuteAsync(null);
        Assert.False((await OnServer(account, FolderRole.Inbox, tag)).Single(m => m.Subject.EndsWith(" 0")).IsRead);

        // The archived row comes off where it stands; the rows around it don't move.
        p.Vm.SetSelection([a]);
        // Every change to the list is recorded, so a Reset or a re-add would show up next to the
        // expected single Remove.
        var changes = new List<NotifyCollectionChangedAction>();
        p.Vm.Messages.CollectionChanged += (_, e) => changes.Add(e.Action);
        await p.Vm.ArchiveCommand.ExecuteAsync(null);
        Assert.DoesNotContain(a, p.Vm.Messages);
        Assert.Equal([NotifyCollectionChangedAction.Remove], changes);
        Assert.Single(await OnServer(account, FolderRole.Archive, tag));

        // Message 1 goes to Junk. Opened from the Junk folder, the same command reads "Not Junk"
        // and moves it back out, which is why message 1 is still in the inbox at the end.
        p.Vm.SetSelection([b]);
        Assert.Equal("Move to Junk", p.Vm.JunkLabel);
        await p.Vm.JunkCommand.ExecuteAsync(null);
        Assert.Single(await OnServer(account, FolderRole.Junk, tag));
        await p.OpenAsync(account, FolderRole.Junk);
        Assert.Equal("Not Junk", p.Vm.JunkLabel);
        p.Vm.SetSelection([p.Vm.Messages.First(m => m.Subject == $"act {tag} 1")]);
        await p.Vm.JunkCommand.ExecuteAsync(null);
        Assert.Empty(await OnServer(account, FolderRole.Junk, tag));
        // The inbox is reopened so that Item(2) and Item(3) resolve against its listing again.
        await p.OpenAsync(account, FolderRole.Inbox);

        p.Vm.SetSelection([Item(2)]);
        // Move targets leave out the folder currently open, here the Inbox.
        var targets = p.Vm.MoveTargets().ToList();
        Assert.DoesNotContain(targets, f => f.Role == FolderRole.Inbox);
        await p.Vm.MoveToAsync(targets.First(f => f.Role == FolderRole.Trash));
        Assert.Single(await OnServer(account, FolderRole.Trash, tag));

        p.Vm.SetSelection([Item(3)]);
        await p.Vm.DeleteCommand.ExecuteAsync(null);
        var left = await OnServer(account, FolderRole.Inbox, tag);
        // Tracing the five messages: 0 was archived, 1 came back from Junk, 2 went to Trash, 3 was
        // deleted and 4 was never touched. That leaves 1 and 4, compared in sorted order.
        Assert.Equal([$"act {tag} 1", $"act {tag} 4"], left.Select(m => m.Subject).Order());
    });

    [Fact]
    public Task SearchFindsClearsAndSaysWhenNothingMatches() => app.Run(async () =>
    {
        await using var p = new TestProgram();
        string tag = Tag();
        // Both messages carry the tag, so a search for it should match exactly these two.
        Seed("alice", Message($"find {tag} one"), Message($"find {tag} two"));
        await p.AddAccountAsync();
        await p.Vm.GetMailCommand.ExecuteAsync(null);

        p.Vm.SearchText = tag;
        await p.Vm.SearchCommand.ExecuteAsync(null);
        Assert.Equal(2, p.Vm.Messages.Count);
        // Both matches fit on one page, so nothing more is left to load.
        Assert.False(p.Vm.CanLoadMore);

        // A fresh tag matches no message, which brings up the no-match status text.
        p.Vm.SearchText = "nothing" + Tag();
        await p.Vm.SearchCommand.ExecuteAsync(null);
        Assert.Empty(p.Vm.Messages);
        Assert.StartsWith("No messages match", p.Vm.StatusText);

        await p.Vm.ClearSearchCommand.ExecuteAsync(null);
        Assert.Equal("", p.Vm.SearchText);
        Assert.Contains(p.Vm.Messages, m => m.Subject == $"find {tag} one");
        // More than the two matches shows the unfiltered inbox is back, since alice's inbox also
        // holds other tests' mail.
        Assert.True(p.Vm.Messages.Count > 2);
    });

    [Fact]
    public Task SettingsChangesAreSavedAndApplied() => app.Run(async () =>
    {
        await using var p = new TestProgram();
        string subject = "remote " + Tag();
        Seed("alice", Message(subject));
        var first = await p.AddAccountAsync();
        await p.ReadAsync(await p.FindAsync(subject));
        // TestProgram.Message includes a remote image in its HTML, and by default the reader
        // blocks it.
        Assert.True(p.Vm.Reader.HasBlockedContent);

        var settings = new SettingsViewModel(p.Vm);
        settings.RemoteContent = RemoteContentPolicy.Always;
        // Changing the policy makes the open reader reload without blocking. Until polls for up to
        // about ten seconds.
        await Until(() => !p.Vm.Reader.HasBlockedContent);
        settings.CheckInterval = settings.Intervals.First(i => i.Minutes == 0);
        settings.MarkReadOnOpen = false;

        // The editor is filled with Ui.User, still "alice", so a second account for the same user
        // is added. With two accounts, the All Inboxes entry appears.
        await settings.AddAccountCommand.ExecuteAsync(null);
        Assert.Equal(2, p.Vm.Accounts.Count);
        Assert.Contains(p.Vm.Mailboxes, n => n.Kind == MailboxKind.AllInboxes);
        settings.SelectedAccount = first;
        await settings.MoveDownCommand.ExecuteAsync(null);
        Assert.Same(first, p.Vm.Accounts[1]);
        // Removes the account that Move Down put in front of the first one.
        settings.SelectedAccount = p.Vm.Accounts[0];
        await settings.RemoveAccountCommand.ExecuteAsync(null);
        Assert.Same(first, Assert.Single(p.Vm.Accounts));

        p.Vm.Shutdown();
        // Start builds a new view model on the same data folder, so the assertions read what was
        // saved, not what is held in memory.
        var state = p.Start().State;
        Assert.Equal(RemoteContentPolicy.Always, state.RemoteContent);
        Assert.Equal(0, state.CheckIntervalMinutes);
        Assert.False(state.MarkReadOnOpen);
        Assert.Equal(first.Settings.Id, Assert.Single(state.Accounts).Id);
    });

    [Fact]
    public Task CompactLayoutPagesAndTheFolderPane() => app.Run(() =>
    {
        // Has no accounts, so the panes can be checked without a server.
        var vm = new TestProgram().Vm;
        Assert.True(vm.ShowsNav && vm.ShowsList && vm.ShowsReader);
        vm.ToggleNavCommand.Execute(null);
        Assert.False(vm.ShowsNav);
        // Collapsing the folder pane is also recorded in the saved state.
        Assert.True(vm.State.NavCollapsed);

        vm.IsCompact = true;
        vm.ShowMessagePage();
        // In the compact layout, one page shows at a time and Back steps reader, then list, then
        // folder pane. The folder pane shows here even though it was collapsed above.
        Assert.True(vm.ShowsReader && !vm.ShowsList && vm.ShowsBack);
        vm.BackCommand.Execute(null);
        Assert.True(vm.ShowsList && !vm.ShowsReader);
        vm.BackCommand.Execute(null);
        Assert.True(vm.ShowsNav && !vm.ShowsBack);
        // Run takes a Task-returning function, so this synchronous test returns a completed one.
        return Task.CompletedTask;
    });
}
