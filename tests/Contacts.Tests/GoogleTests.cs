using System.Net.Http;
using Contacts.Core;
using Contacts.Core.Accounts;
using Contacts.ViewModels;
using IxvaRen.SignIn;

namespace Contacts.Tests;

/// <summary>Issue 14: a Google account with --dev against the sign-in stand-in (127.0.0.1:5300, started by
/// tests/servers/start.sh) and radicale reached with its token. Development can't be turned off again in this
/// process; the other Contacts tests read no development setting, so it does them no harm.</summary>
public class GoogleTests
{
    private const string SignInServer = "http://127.0.0.1:5300/";

    /// <summary>The parts App.axaml.cs joins for a --dev launch with CONTACTS_GOOGLE_CLIENT_ID=dev; the browser
    /// fetches the sign-in page and follows its redirect back, as stubs/SignInServer/browser.sh does, while the
    /// launcher returns at once.</summary>
    private static MainWindowViewModel Open(DataFolder folder, ScriptedUi ui)
    {
        HttpClient http = CardDavClient.CreateHttpClient("Contacts/tests");
        OAuthService oauth = new(http, uri => { _ = Task.Run(() => new HttpClient().GetAsync(uri)); return Task.CompletedTask; },
            new Dictionary<string, OAuthClient> { [SignInProviders.Google.Id] = new("dev", null) }, ContactsApp.Identity);
        return new MainWindowViewModel(folder.Store, new ContactAccountFactory(folder.Secrets, http, oauth), ui);
    }

    /// <summary>Chooses Google (or Microsoft) and signs in (or signs in again), keeping the editor's message.</summary>
    internal static ScriptedUi SignIn(List<string?> errors, bool microsoft = false) => new()
    {
        EditAccount = async editor =>
        {
            bool saved = false;
            editor.Close = result => saved = result;
            if (editor.IsNew && microsoft) editor.IsMicrosoftChoice = true;
            else if (editor.IsNew) editor.IsGoogleChoice = true;
            await (editor.IsNew ? editor.SaveCommand : editor.SignInAgainCommand).ExecuteAsync(null);
            errors.Add(editor.Error);
            return saved;
        },
    };

    [Fact]
    public Task SignedInCardsTravelAndARefusedSignInIsMadeAgain() => TestApp.Run(async () =>
    {
        IxvaRen.AppMode.Initialize(ContactsApp.Identity, ["--dev"]);
        Environment.SetEnvironmentVariable("CONTACTS_GOOGLE_SIGN_IN_URL", SignInServer);
        Environment.SetEnvironmentVariable("CONTACTS_GOOGLE_CARDDAV_URL", "http://127.0.0.1:5232/");
        await using AccountTests.RadicaleBook shared = await AccountTests.RadicaleBook.MakeAsync();
        using DataFolder one = new(), two = new();
        List<string?> errors = [];

        MainWindowViewModel first = Open(one, SignIn(errors));
        await first.StartAsync();
        await first.AddAccountCommand.ExecuteAsync(null);
        Assert.Null(Assert.Single(errors));
        AccountViewModel account = Assert.Single(first.Accounts, a => !a.IsLocal);
        Assert.Equal((AccountKind.OAuthGoogle, "alice@localhost"), (account.Settings.Kind, account.Settings.UserName));
        first.SelectedSource = Assert.Single(first.Sources, s => s.Kind == SourceKind.Book && s.Book!.Name == shared.Name);
        await first.NewContactCommand.ExecuteAsync(null);
        first.Card!.FirstName = "Gina";
        first.Card.LastName = "Google";
        Assert.True(await first.Card.SaveAsync());

        // A second data folder signs in too, sees the card and, after Refresh, the first one's change to it; a delete
        // there is seen here on Refresh (this side last listed the book while it was still empty).
        MainWindowViewModel second = Open(two, SignIn(errors));
        await second.StartAsync();
        await second.AddAccountCommand.ExecuteAsync(null);
        Assert.Equal("Gina Google", Assert.Single(second.AllContacts(), c => c.Book.Name == shared.Name).Display);
        await first.EditCardCommand.ExecuteAsync(null);
        first.Card!.JobTitle = "Signed in";
        Assert.True(await first.Card.SaveAsync());
        await second.RefreshAccountsCommand.ExecuteAsync(null);
        ContactItem there = Assert.Single(second.AllContacts(), c => c.Book.Name == shared.Name);
        Assert.Equal("Signed in", there.Data.JobTitle);
        await second.DeleteContactsAsync([there]);
        await first.RefreshAccountsCommand.ExecuteAsync(null);
        Assert.DoesNotContain(first.AllContacts(), c => c.Book.Name == shared.Name);

        // The refresh token refused: the sync says to sign in again, and signing in again brings the account back.
        string refresh = one.Secrets.Get(SecretKeys.RefreshToken(account.Settings.Id))!;
        using (HttpClient http = new())
            (await http.PostAsync(SignInServer + "revoke", new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = refresh }))).EnsureSuccessStatusCode();
        await first.RefreshAccountsCommand.ExecuteAsync(null);
        Assert.True(account.HasError && first.StatusIsError);
        Assert.Contains("sign in again", first.StatusText);
        await first.EditAccountAsync(account);
        Assert.Null(errors[^1]);
        Assert.False(account.HasError || first.StatusIsError);
        Assert.NotEqual(refresh, one.Secrets.Get(SecretKeys.RefreshToken(account.Settings.Id)));
        Assert.Contains(first.Sources, s => s.Kind == SourceKind.Book && s.Book!.Name == shared.Name);

        // A password account turned into a Google one signs in at Save, with Sign In Again off meanwhile.
        using DataFolder three = new();
        ScriptedUi ui = AccountTests.SignIn("alicepw");
        MainWindowViewModel third = Open(three, ui);
        await third.StartAsync();
        await third.AddAccountCommand.ExecuteAsync(null);
        AccountViewModel turned = Assert.Single(third.Accounts, a => !a.IsLocal);
        bool toldBusy = false;
        ui.EditAccount = async editor =>
        {
            bool saved = false;
            editor.Close = result => saved = result;
            editor.IsGoogleChoice = true;
            editor.SignInAgainCommand.CanExecuteChanged += (_, _) => toldBusy |= !editor.SignInAgainCommand.CanExecute(null);
            await editor.SaveCommand.ExecuteAsync(null);
            return saved;
        };
        await third.EditAccountAsync(turned);
        Assert.True(toldBusy);
        Assert.Equal((AccountKind.OAuthGoogle, "alice@localhost"), (turned.Settings.Kind, turned.Settings.UserName));
        Assert.NotNull(three.Secrets.Get(SecretKeys.RefreshToken(turned.Settings.Id)));
    });
}
