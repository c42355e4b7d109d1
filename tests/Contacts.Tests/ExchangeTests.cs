using Contacts.Core;
using Contacts.ViewModels;
using EwsServer;

namespace Contacts.Tests;

/// <summary>Issue 12: an Exchange account against the EWS stand-in (stubs/EwsServer, started here),
/// added through the editor, its address book shown, a card made, changed and deleted from two data folders.</summary>
public class ExchangeTests
{
    /// <summary>Answers the editor as a person would: Exchange, alice, the password, the stand-in's address typed in.</summary>
    private static ScriptedUi SignIn(EwsStandIn server, string password, Action<string?> error) => new()
    {
        EditAccount = async editor =>
        {
            bool saved = false;
            editor.Close = result => saved = result;
            editor.IsExchangeChoice = true;
            editor.UserName = "alice";
            editor.Password = password;
            editor.ServerUrl = server.EwsUrl.GetLeftPart(UriPartial.Authority);
            await editor.SaveCommand.ExecuteAsync(null);
            error(editor.Error);
            return saved;
        },
    };

    [Fact]
    public Task CardsTravelBetweenTwoDataFoldersAndAWrongPasswordIsRefused() => TestApp.Run(async () =>
    {
        await using EwsStandIn server = await Ews.Tests.EwsHttps.StartAsync("alice:alicepw");
        using DataFolder one = new(), two = new();
        one.SeedLocal(DataFolder.Card("Ann", "Plenty", "EMAIL:a@x.example", "EMAIL:b@x.example", "EMAIL:c@x.example", "EMAIL:d@x.example"),
            DataFolder.Card("Bo", "Few", "EMAIL:bo@x.example"));
        string? error = null;

        ScriptedUi ui = SignIn(server, "wrong", e => error = e);
        MainWindowViewModel first = await AccountTests.WithAccountAsync(one, ui);
        Assert.DoesNotContain(first.Accounts, a => !a.IsLocal);
        Assert.Contains("didn't accept the user name or password", error);

        ui.EditAccount = SignIn(server, "alicepw", e => error = e).EditAccount;
        await first.AddAccountCommand.ExecuteAsync(null);
        Assert.Null(error);
        AccountViewModel account = Assert.Single(first.Accounts, a => !a.IsLocal);
        Assert.Equal(AccountKind.Exchange, account.Settings.Kind);
        SourceItem book = Assert.Single(first.Sources, s => s.Kind == SourceKind.Book && s.Account == account);
        Assert.Equal("Contacts", book.Book!.Name);
        first.SelectedSource = book;
        await first.NewContactCommand.ExecuteAsync(null);
        first.Card!.FirstName = "Erik";
        first.Card.LastName = "Exchange";
        Assert.True(await first.Card.SaveAsync());

        // The second folder sees the card and, after Refresh, the first one's change to it.
        MainWindowViewModel second = await AccountTests.WithAccountAsync(two, SignIn(server, "alicepw", e => error = e));
        Assert.Equal("Erik Exchange", Assert.Single(second.AllContacts(), c => !c.Book.Account.IsLocal).Display);
        await first.EditCardCommand.ExecuteAsync(null);
        first.Card!.Company = "Contoso";
        Assert.True(await first.Card.SaveAsync());
        await second.RefreshAccountsCommand.ExecuteAsync(null);
        ContactItem there = Assert.Single(second.AllContacts(), c => !c.Book.Account.IsLocal);
        Assert.Equal("Contoso", there.Data.Company);

        // Deleted there, gone here after Refresh (this side last synced while the book was still empty).
        await second.DeleteContactsAsync([there]);
        Assert.DoesNotContain(second.AllContacts(), c => !c.Book.Account.IsLocal);
        await first.RefreshAccountsCommand.ExecuteAsync(null);
        Assert.DoesNotContain(first.AllContacts(), c => c.Book.Account == account);

        // Moved in with a card Exchange can't keep (four emails), that one is skipped, said, and stays where it was.
        await first.TransferAsync([.. first.AllContacts().Where(c => c.Book.Account.IsLocal)], book.Book, move: true);
        Assert.Contains("1 card wasn't moved", ui.Asked[^1]);
        Assert.Equal(("Ann Plenty", "Bo Few"), (Assert.Single(first.AllContacts(), c => c.Book.Account.IsLocal).Display,
            Assert.Single(first.AllContacts(), c => c.Book.Account == account).Display));
    });
}
