using Contacts.Core;
using Contacts.Core.Accounts;
using Contacts.ViewModels;
using Graph.Tests;

namespace Contacts.Tests;

/// <summary>Issue 15: a Microsoft 365 account with --dev, signed in through MSAL at the sign-in stand-in and kept at the
/// Graph stand-in, both started for these tests over HTTPS (contacts.runsettings names the CA file they trust).</summary>
public class MicrosoftTests(StandIns standIns) : IClassFixture<StandIns>
{
    [Fact]
    public Task SavedCardReachesGraphAndARefusedSignInIsMadeAgain() => TestApp.Run(async () =>
    {
        using DataFolder folder = new();
        List<string?> errors = [];
        // The parts App.axaml.cs joins, with this test's application ID as the build's.
        MicrosoftAuth microsoft = new(folder.Directory, StandIns.ClientId);
        MainWindowViewModel vm = new(folder.Store,
            new ContactAccountFactory(folder.Secrets, CardDavClient.CreateHttpClient("Contacts/tests"), null, microsoft), GoogleTests.SignIn(errors, true));
        await vm.StartAsync();
        await vm.AddAccountCommand.ExecuteAsync(null);
        Assert.Null(Assert.Single(errors));
        AccountViewModel account = Assert.Single(vm.Accounts, a => !a.IsLocal);
        Assert.Equal((AccountKind.OAuthMicrosoft, "alice@localhost"), (account.Settings.Kind, account.Settings.UserName));
        vm.SelectedSource = Assert.Single(vm.Sources, s => s.Kind == SourceKind.Book && s.Book!.Account == account);
        string last = "Graph" + Guid.NewGuid().ToString("N")[..8];
        await vm.NewContactCommand.ExecuteAsync(null);
        vm.Card!.FirstName = "Mia";
        vm.Card.LastName = last;
        Assert.True(await vm.Card.SaveAsync());

        // Another sign-in of alice finds the card at the Graph stand-in.
        GraphContactAccount other = new(new AccountSettings { Kind = AccountKind.OAuthMicrosoft }, _ => standIns.SignInAsync(), standIns.Http);
        AccountData there = new();
        await other.SyncAsync(there, StandIns.Soon);
        Assert.Contains(there.Books.SelectMany(b => b.Cards), c => c.Vcf.Contains("Mia " + last));

        // The sign-in revoked: Graph refuses the cached token, the sync says to sign in again, and signing in again
        // brings the account back.
        await standIns.RevokeAsync(await microsoft.GetTokenAsync(account.Settings, StandIns.Soon));
        await vm.RefreshAccountsCommand.ExecuteAsync(null);
        Assert.True(account.HasError && vm.StatusIsError);
        Assert.Contains("sign in again", vm.StatusText);
        await vm.EditAccountAsync(account);
        Assert.Null(errors[^1]);
        Assert.False(account.HasError || vm.StatusIsError);
        Assert.Contains(vm.AllContacts(), c => c.Display == "Mia " + last);
    });
}
