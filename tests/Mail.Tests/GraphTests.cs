using Graph.Tests;
using Mail.Core;
using Xunit;
using static Mail.Tests.TestProgram;

namespace Mail.Tests;

/// <summary>Stand-ins whose access tokens live a minute, so MSAL refreshes every token it hands out.</summary>
public sealed class ShortLivedStandIns() : StandIns(60);

/// <summary>Issue 15: an Exchange Online account with --dev, signed in through MSAL at the sign-in stand-in and kept at
/// the Graph stand-in, both started for the test over HTTPS (mail.runsettings names the CA file they trust).</summary>
[Collection("mail")]
public class GraphTests(AppSession app, ShortLivedStandIns standIns) : IClassFixture<ShortLivedStandIns>
{
    [Fact]
    public Task ExchangeOnlineAccountSendsReadsAndSignsInAgainWhenRefused() => app.Run(async () =>
    {
        await using var p = new TestProgram();
        var account = await p.AddAccountAsync(kind: AccountKind.ExchangeOnline);
        Assert.Null(p.Ui.LastEditor!.Error);
        Assert.Null(account.Error);
        Assert.Equal(FolderRole.Inbox, p.Vm.SelectedMailbox?.Folder?.Role);

        string subject = "graph " + Tag();
        await p.Vm.NewMessageCommand.ExecuteAsync(null);
        var compose = Assert.Single(p.Ui.Composes);
        (compose.To, compose.Subject, compose.Body) = ("alice@localhost", subject, "Hello over Graph.");
        await compose.SendCommand.ExecuteAsync(null);
        Assert.Null(compose.Error);
        await p.ReadAsync(await p.FindAsync(subject));
        Assert.Contains("Hello over Graph.", p.Vm.Reader.Html);

        // The sign-in revoked: MSAL's refresh is refused, and GraphAuth signs in again through the browser, so Get Mail
        // still lists the mailbox (the old grant's tokens are refused by Graph).
        var graph = new Mail.Core.Protocols.GraphAuth(p.DataDir, "");
        await standIns.RevokeAsync(await graph.GetTokenAsync(account.Settings, StandIns.Soon));
        Assert.Equal(subject, (await p.FindAsync(subject)).Subject);
        Assert.Null(account.Error);
    });
}
