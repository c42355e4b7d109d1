/*
 * Adds an Exchange Server account against an EWS server started for the test. The first attempt
 * uses a wrong password and the second the right one. The test then sends a message to the account
 * itself, reads it, flags it, moves it to Junk and deletes it there, checking the folder list, the
 * Junk folder and the Sent copy.
 */
using EwsServer;
using Mail.Core;
using Xunit;
using static Mail.Tests.TestProgram;

namespace Mail.Tests;

/// <summary>Issue 12: an Exchange Server account against the EWS stand-in (stubs/EwsServer), started for the test.</summary>
[Collection("mail")]
public class ExchangeTests(AppSession app)
{
    [Fact]
    public Task ExchangeAccountSendsToItselfReadsFlagsMovesAndDeletes() => app.Run(async () =>
    {
        // The server accepts only the credentials given here, so the editor's password decides
        // whether the account is added.
        await using var server = await Ews.Tests.EwsHttps.StartAsync("alice:alicepw");
        await using var p = new TestProgram();
        p.Ui.EwsUrl = server.EwsUrl.AbsoluteUri;
        p.Ui.Kind = AccountKind.ExchangeServer;
        p.Ui.Password = "wrong";
        // With the wrong password, no account is kept and the editor shows the refusal.
        await p.Vm.AddAccountCommand.ExecuteAsync(null);
        Assert.Empty(p.Vm.Accounts);
        Assert.Contains("didn't accept the user name or password", p.Ui.LastEditor!.Error);

        // AddAccountAsync sets the password to user name plus "pw", which matches the server's.
        var account = await p.AddAccountAsync(kind: AccountKind.ExchangeServer);
        Assert.Null(account.Error);
        // The expected folders are exactly these five, in this order; no Archive is expected.
        Assert.Equal([FolderRole.Inbox, FolderRole.Drafts, FolderRole.Sent, FolderRole.Junk, FolderRole.Trash],
            p.Vm.Mailboxes.Where(n => n.Account == account && n.Folder is not null).Select(n => n.Folder!.Role));

        string subject = "ews " + Tag();
        await p.Vm.NewMessageCommand.ExecuteAsync(null);
        var compose = Assert.Single(p.Ui.Composes);
        (compose.To, compose.Subject, compose.Body) = ("alice@localhost", subject, "Hello over EWS.");
        await compose.SendCommand.ExecuteAsync(null);
        Assert.Null(compose.Error);
        var item = await p.FindAsync(subject);
        await p.ReadAsync(item);
        Assert.Contains("Hello over EWS.", p.Vm.Reader.Html);
        await p.Vm.ToggleFlagCommand.ExecuteAsync(null);
        // The message was opened, then flagged, and is now moved to Junk.
        await p.Vm.MoveToAsync(p.Vm.MoveTargets().First(f => f.Role == FolderRole.Junk));

        await p.OpenAsync(account, FolderRole.Junk);
        var moved = Assert.Single(p.Vm.Messages);
        // Opening it marked it read, and the flag moved with it into Junk.
        Assert.True(moved is { Subject: var s, IsUnread: false, IsFlagged: true } && s == subject);
        p.Vm.SetSelection([moved]);
        await p.Vm.DeleteCommand.ExecuteAsync(null);
        // Asked directly of the server, Junk is empty after the delete.
        Assert.Empty((await account.Mail.GetMessagesAsync(account.Folder(FolderRole.Junk)!, 0, 10, CancellationToken.None)).Messages);
        await p.OpenAsync(account, FolderRole.Sent);
        Assert.Contains(p.Vm.Messages, m => m.Subject == subject);
    });
}
