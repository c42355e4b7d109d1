/*
 * Runs CardDAV accounts through the view models against a local server. RadicaleBook creates a
 * fresh address book with MKCOL and deletes it on dispose. SignIn scripts the account editor.
 * WithAccountAsync opens a data folder, starts the main view model and runs Add Account, so the
 * script answers the editor. The tests then check that cards sync between two data folders, that
 * wrong or changed passwords are refused, and that an account can be renamed, reordered and
 * removed.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Contacts.Core;
using Contacts.Core.Accounts;
using Contacts.ViewModels;

namespace Contacts.Tests;

/// <summary>Issue 7: a CardDAV account on the radicale that tests/servers/start.sh runs, added,
/// synced, refused and removed through the view models as the program joins them.</summary>
public class AccountTests
{
    /// <summary>
    /// The base URL of the CardDAV server that these tests need running. Both the account editor
    /// and RadicaleBook build on it.
    /// </summary>
    private const string Server = "http://127.0.0.1:5232/";

    /// <summary>A book of alice's with a name no other test uses, deleted afterwards.</summary>
    internal sealed class RadicaleBook : IAsyncDisposable
    {
        /// <summary>
        /// One HttpClient serves every book. Each request carries its own Authorization header, so
        /// nothing is set on the client itself.
        /// </summary>
        private static readonly HttpClient Http = new();
        /// <summary>
        /// The first 8 hex digits of a new Guid keep the display name short and still unlikely to
        /// clash. Tests find their book among all of the user's books by this name.
        /// </summary>
        public string Name { get; } = "Contacts test " + Guid.NewGuid().ToString("N")[..8];
        /// <summary>
        /// The collection path uses a second, full Guid, so the URL has no tie to the display name.
        /// </summary>
        private readonly Uri _url = new(Server + "alice/" + Guid.NewGuid().ToString("N") + "/");

        /// <summary>
        /// The MKCOL body declares both collection and CardDAV addressbook in resourcetype, which
        /// makes the new collection an address book. EnsureSuccessStatusCode fails the test if the
        /// server refuses.
        /// </summary>
        public static async Task<RadicaleBook> MakeAsync()
        {
            RadicaleBook book = new();
            string body = "<?xml version=\"1.0\"?><mkcol xmlns=\"DAV:\" xmlns:CR=\"urn:ietf:params:xml:ns:carddav\"><set><prop>"
                + "<resourcetype><collection/><CR:addressbook/></resourcetype><displayname>" + book.Name + "</displayname></prop></set></mkcol>";
            (await Http.SendAsync(Request(new HttpMethod("MKCOL"), book._url, body))).EnsureSuccessStatusCode();
            return book;
        }

        private static HttpRequestMessage Request(HttpMethod method, Uri url, string? body = null)
        {
            HttpRequestMessage request = new(method, url);
            // HTTP Basic credentials are "user:password" encoded as UTF-8 and then Base64,
            // attached to this one request.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:alicepw")));
            if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "application/xml");
            return request;
        }

        /// <summary>
        /// The DELETE response is not checked, so a cleanup that fails does not fail the test.
        /// </summary>
        public async ValueTask DisposeAsync() => await Http.SendAsync(Request(HttpMethod.Delete, _url));
    }

    /// <summary>Answers the account editor as a person would: other CardDAV server, alice, the given password.</summary>
    internal static ScriptedUi SignIn(string password) => new()
    {
        EditAccount = async editor =>
        {
            // Close is how the editor reports its outcome. It sets saved, which becomes the result
            // handed back to the view model, so a refused Save yields false and no account.
            bool saved = false;
            editor.Close = result => saved = result;
            editor.IsOther = true;
            editor.UserName = "alice";
            editor.Password = password;
            editor.ServerUrl = Server;
            editor.Name = "Radicale";
            // Save checks the account against the server before closing. The tests below show that
            // a wrong password or a user with no address book is refused here.
            await editor.SaveCommand.ExecuteAsync(null);
            return saved;
        },
    };

    /// <summary>Opens the data folder and adds the account <paramref name="ui"/>'s editor fills in.</summary>
    internal static async Task<MainWindowViewModel> WithAccountAsync(DataFolder folder, ScriptedUi ui)
    {
        // StartAsync must run before any command, and AddAccount then calls the ui's EditAccount.
        MainWindowViewModel vm = folder.Open(ui);
        await vm.StartAsync();
        await vm.AddAccountCommand.ExecuteAsync(null);
        return vm;
    }

    [Fact]
    public Task AddedAccountShowsItsBooksAndCardsTravelBothWays() => TestApp.Run(async () =>
    {
        await using RadicaleBook shared = await RadicaleBook.MakeAsync();
        using DataFolder one = new(), two = new();
        MainWindowViewModel first = await WithAccountAsync(one, SignIn("alicepw"));

        // The local account is always listed, so the added account is the only non-local one.
        AccountViewModel account = Assert.Single(first.Accounts, a => !a.IsLocal);
        // The password is kept in the folder's secret store under a key derived from the account
        // Id, not in the settings.
        Assert.Equal("alicepw", one.Secrets.Get(SecretKeys.Password(account.Settings.Id)));
        SourceItem book = Assert.Single(first.Sources, s => s.Kind == SourceKind.Book && s.Book!.Name == shared.Name);

        // A card made on this side...
        first.SelectedSource = book;
        // New Contact creates the card in the book chosen by SelectedSource just above.
        await first.NewContactCommand.ExecuteAsync(null);
        first.Card!.FirstName = "Rita";
        first.Card.LastName = "Radicale";
        Assert.True(await first.Card.SaveAsync());

        // ...is on the other after its sync, and a change there comes back here on Refresh.
        MainWindowViewModel second = await WithAccountAsync(two, SignIn("alicepw"));
        // Adding the account on the second folder syncs it, so the card is there without a
        // Refresh.
        ContactItem there = Assert.Single(second.AllContacts(), c => c.Book.Name == shared.Name);
        Assert.Equal("Rita Radicale", there.Display);
        // Selecting the item loads it into second.Card, which EditCardCommand then works on.
        await second.SelectionChangedAsync([there]);
        await second.EditCardCommand.ExecuteAsync(null);
        second.Card!.JobTitle = "Synced";
        Assert.True(await second.Card.SaveAsync());
        await first.RefreshAccountsCommand.ExecuteAsync(null);
        Assert.Equal("Synced", Assert.Single(first.AllContacts(), c => c.Book.Name == shared.Name).Data.JobTitle);

        // Everything comes back when the program opens the folder again.
        MainWindowViewModel again = one.Open(new ScriptedUi());
        // The new ScriptedUi has no EditAccount script, so the account must come back from the
        // stored state and secrets alone.
        await again.StartAsync();
        Assert.Contains(again.AllContacts(), c => c.Book.Name == shared.Name && c.Display == "Rita Radicale");
    });

    [Fact]
    public Task WrongPasswordIsRefusedAtSaveAndAtSync() => TestApp.Run(async () =>
    {
        // An account with no address book is refused at Save, so alice gets one.
        await using RadicaleBook book = await RadicaleBook.MakeAsync();
        using DataFolder folder = new();
        ScriptedUi ui = SignIn("not-alices");
        // The editor refuses Save with the wrong password, so WithAccountAsync adds no account.
        MainWindowViewModel vm = await WithAccountAsync(folder, ui);
        Assert.DoesNotContain(vm.Accounts, a => !a.IsLocal);

        // An account whose password stops working shows the server's refusal; the local one still syncs.
        ui.EditAccount = SignIn("alicepw").EditAccount;
        await vm.AddAccountCommand.ExecuteAsync(null);
        AccountViewModel account = Assert.Single(vm.Accounts, a => !a.IsLocal);
        // Writing a different password into the secret store and rebuilding account.Account with
        // the factory makes the next sync use it without going through the editor.
        folder.Secrets.Set(SecretKeys.Password(account.Settings.Id), "changed-elsewhere");
        account.Account = folder.Factory.Create(account.Settings);
        await vm.RefreshAccountsCommand.ExecuteAsync(null);
        Assert.True(account.HasError);
        Assert.Contains("didn't accept", account.Error);
        // The failure stays on the remote account: the local one still syncs, while the window's
        // status shows an error.
        Assert.False(Assert.Single(vm.Accounts, a => a.IsLocal).HasError);
        Assert.True(vm.StatusIsError);
    });

    [Fact]
    public Task RemovedAccountForgetsItsSecretsAndData() => TestApp.Run(async () =>
    {
        await using RadicaleBook book = await RadicaleBook.MakeAsync();
        using DataFolder folder = new();
        ScriptedUi ui = SignIn("alicepw");
        MainWindowViewModel vm = await WithAccountAsync(folder, ui);
        AccountViewModel account = Assert.Single(vm.Accounts, a => !a.IsLocal);
        Guid id = account.Settings.Id;

        ui.EditAccount = editor =>
        {
            editor.Name = "Alice at home";
            // SaveAnyway saves the edit without the server check. Returning true reports the
            // editor as closed with a save.
            editor.SaveAnywayCommand.Execute(null);
            return Task.FromResult(true);
        };
        await vm.EditAccountAsync(account);
        Assert.Equal("Alice at home", account.DisplayName);
        Assert.False(account.HasError);

        // -1 moves the account one place up. With one local and one remote account, the remote one
        // becomes first, and State.Accounts, the saved order, follows.
        vm.MoveAccount(account, -1);
        Assert.Same(account, vm.Accounts[0]);
        Assert.Equal(id, vm.State.Accounts[0].Id);

        // The removal confirmation is answered from the Answers queue.
        ui.Answers.Enqueue("Remove");
        await vm.RemoveAccountAsync(account);
        Assert.DoesNotContain(vm.Accounts, a => !a.IsLocal);
        // Removal clears all three kinds of account data: the password secret, the account's
        // directory and its entry in the stored state.
        Assert.Null(folder.Secrets.Get(SecretKeys.Password(id)));
        Assert.False(Directory.Exists(folder.Store.AccountDirectory(id)));
        Assert.DoesNotContain(folder.Store.Load().Accounts, a => a.Id == id);
    });
}
