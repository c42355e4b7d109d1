/*
 * Drives an Exchange Online mail account against the servers started by the shared StandIns
 * fixture. The account is built the way the app builds it, through MailAccountFactory. Each
 * account gets a fresh temporary data folder, so its settings, secrets and token cache start
 * empty, and the first TestAsync has to perform a full sign-in. One test sends a message to its
 * own address and follows it through read, flag, move and delete. The other revokes the token and
 * checks the refusal message.
 */
using IxvaRen;
using IxvaRen.Secrets;
using Mail.Core;
using Mail.Core.Protocols;
using MimeKit;

namespace Graph.Tests;

[Collection(StandInsCollection.Name)]
public sealed class GraphMailTests(StandIns standIns)
{
    /// <summary>An Exchange Online account as Mail makes one, with its own data folder (and so its own MSAL cache).</summary>
    (IMailAccount Account, AccountSettings Settings, GraphAuth Auth) Account()
    {
        // A new temp folder per call keeps one test's token cache, state and secrets from reaching
        // another.
        var dir = Directory.CreateTempSubdirectory("graph-tests-").FullName;
        var settings = new AccountSettings { Kind = AccountKind.ExchangeOnline, EmailAddress = "alice@localhost" };
        var auth = new GraphAuth(dir, StandIns.ClientId);
        // The same GraphAuth is returned to the caller, so a test can ask it for the token the
        // account is using.
        var factory = new MailAccountFactory(new AppDataStore(dir), new PlatformSecretStore(dir, MailApp.Identity), auth, standIns.Http);
        return (factory.Create(settings), settings, auth);
    }

    [Fact]
    public async Task ExchangeOnlineAccountSignsInAndListsReadsFlagsMovesDeletesAndSends()
    {
        var (account, settings, _) = Account();
        var ct = StandIns.Soon;
        // No cached sign-in yet: GraphAuth signs in through the browser and keeps the account's id.
        await account.TestAsync(ct);
        Assert.NotEmpty(settings.GraphAccountId);
        var folders = await account.GetFoldersAsync(ct);
        MailFolder Of(FolderRole role) => folders.Single(f => f.Role == role);

        var subject = "Graph " + Guid.NewGuid().ToString("N");
        var message = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = "Hello over Graph" } };
        message.From.Add(MailboxAddress.Parse("alice@localhost"));
        message.To.Add(MailboxAddress.Parse("alice@localhost"));
        // The message goes from and to the same address, so it should appear in both Inbox and
        // Sent.
        await account.SendAsync(message, ct);
        // Finds the sent message by its unique subject among the first 100 messages of a folder;
        // null means it isn't there, and more than one match throws.
        async Task<MessageSummary?> Find(FolderRole role)
            => (await account.GetMessagesAsync(Of(role), 0, 100, ct)).Messages.SingleOrDefault(m => m.Subject == subject);

        var inbox = Of(FolderRole.Inbox);
        var received = (await Find(FolderRole.Inbox))!;
        Assert.False(received.IsRead);
        Assert.Equal("Hello over Graph", (await account.GetMessageAsync(inbox, received.Id, ct)).TextBody.Trim());
        await account.SetFlaggedAsync(inbox, [received.Id], true, ct);
        await account.SetReadAsync(inbox, [received.Id], true, ct);
        // The flag and read state are read back from the server, not taken from the calls above.
        Assert.True((await Find(FolderRole.Inbox)) is { IsFlagged: true, IsRead: true });

        // After the move the message is looked up again in Archive, and the delete uses the id
        // found there.
        await account.MoveAsync(inbox, [received.Id], Of(FolderRole.Archive), ct);
        Assert.Null(await Find(FolderRole.Inbox));
        var moved = (await Find(FolderRole.Archive))!;
        await account.DeleteAsync(Of(FolderRole.Archive), [moved.Id], ct);
        Assert.Null(await Find(FolderRole.Archive));
        // Only the Inbox and Archive copies were removed; the Sent copy remains.
        Assert.NotNull(await Find(FolderRole.Sent));
    }

    [Fact]
    public async Task RevokedSignInIsRefused()
    {
        var (account, settings, auth) = Account();
        await account.TestAsync(StandIns.Soon);
        // Revokes the very token the account holds, taken from the same GraphAuth and settings.
        await standIns.RevokeAsync(await auth.GetTokenAsync(settings, StandIns.Soon));

        var error = await Assert.ThrowsAsync<AppException>(() => account.TestAsync(StandIns.Soon));

        // The next test call must fail, with a message that starts with this text.
        Assert.StartsWith("Microsoft 365 refused access", error.Message);
    }
}
