using IxvaRen.SignIn;
using Mail.Core;
using Xunit;
using static Mail.Tests.TestProgram;

namespace Mail.Tests;

/// <summary>
/// Issue 14: an IMAP account signing in with Google or Microsoft against the sign-in stand-in on :5300 (dovecot takes
/// its tokens over XOAUTH2), and sending with it. Turns development on for the rest of this process: the other tests'
/// programs have no OAuthService, so the editor offers them no sign-in choice either way.
/// </summary>
[Collection("mail")]
public class OAuthTests(AppSession app)
{
    [Theory]
    [InlineData("google")]
    [InlineData("microsoft")]
    public Task SignInListsTheInboxAndSends(string provider) => app.Run(async () =>
    {
        IxvaRen.AppMode.Initialize(MailApp.Identity, ["--dev"]);
        Environment.SetEnvironmentVariable("MAIL_GOOGLE_SIGN_IN_URL", "http://127.0.0.1:5300/");
        Environment.SetEnvironmentVariable("MAIL_MICROSOFT_SIGN_IN_URL", "http://127.0.0.1:5300/");
        // The browser: fetches the sign-in page and follows its redirect back, as stubs/SignInServer/browser.sh does.
        var oauth = new OAuthService(new HttpClient(), uri => { _ = Task.Run(() => new HttpClient().GetAsync(uri)); return Task.CompletedTask; },
            new Dictionary<string, OAuthClient>(), MailApp.Identity);
        await using var p = new TestProgram(oauth);
        p.Ui.SignIn = provider;
        var account = await p.AddAccountAsync();
        Assert.Null(p.Ui.LastEditor!.Error);
        Assert.Null(account.Error);
        Assert.Equal((AuthMethod.OAuth2, MailOAuthProvider.ById(provider)), (account.Settings.Auth, MailOAuthProvider.ById(account.Settings.OAuthProvider)));
        Assert.Equal(FolderRole.Inbox, p.Vm.SelectedMailbox?.Folder?.Role);

        string subject = "oauth " + Tag();
        await p.Vm.NewMessageCommand.ExecuteAsync(null);
        var compose = Assert.Single(p.Ui.Composes);
        (compose.To, compose.Subject, compose.Body) = ("alice@localhost", subject, "Signed in with " + provider);
        await compose.SendCommand.ExecuteAsync(null);
        Assert.Null(compose.Error);
        // Dovecot notices the delivered file by the folder's time, in whole seconds.
        await Task.Delay(1100);
        Assert.Equal(subject, (await p.FindAsync(subject)).Subject);
    });
}
