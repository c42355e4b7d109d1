/*
 * Runs the CardDAV account against a live local server, building each account through the same
 * factory the program uses. Each account's password sits in an in-memory secret store. Every sync
 * fills an AccountData the caller passes in. Writes send the ETag they are based on, so a stale
 * write is refused. The main test works in a book with a new random name and deletes it in a
 * finally block. It then checks that a fresh sync no longer lists the book.
 */
using Contacts.Core.Accounts;
using Contacts.Core.VCard;
using IxvaRen;
using IxvaRen.Secrets;

namespace Contacts.Core.Tests;

/// <summary>Against the radicale that tests/servers/start.sh runs at 127.0.0.1:5232 (alice:alicepw).</summary>
public class CardDavTests
{
    /// <summary>
    /// One client is shared by every test, made by the program's own helper rather than a bare
    /// HttpClient.
    /// </summary>
    static readonly HttpClient Http = CardDavClient.CreateHttpClient("Contacts/test");

    /// <summary>
    /// The server can be overridden so a test can point the same user at a port with nothing
    /// listening.
    /// </summary>
    static AccountSettings Alice(string server = "http://127.0.0.1:5232/") =>
        new() { Kind = AccountKind.CardDav, UserName = "alice", ServerUrl = server };

    /// <summary>The account the way the program makes it: through the factory, its password in the store.</summary>
    static IContactAccount Open(AccountSettings settings, string password)
    {
        var secrets = new MemorySecretStore();
        // The password is filed under the key derived from the account's Id, which is where the
        // factory looks for it when Create builds the account.
        secrets.Set(SecretKeys.Password(settings.Id), password);
        return new ContactAccountFactory(secrets, Http).Create(settings);
    }

    /// <summary>
    /// The reply may carry no card text, so the text that was sent fills in.
    /// </summary>
    static StoredCard Stored(SavedCard saved, string vcf) => new() { Href = saved.Href, ETag = saved.ETag, Vcf = saved.Vcf ?? vcf };

    [Fact]
    public async Task AccountSyncsBooksAndCardsWithTheServer()
    {
        var settings = Alice();
        // Here the password is handed over directly, and the secret store stays empty.
        var tried = (CardDavAccount)new ContactAccountFactory(new MemorySecretStore(), Http).CreateWithPassword(settings, "alicepw");
        // Verifying finds the user's home address and writes it into settings.HomeUrl.
        await tried.VerifyAsync(default);
        Assert.Equal("http://127.0.0.1:5232/alice/", settings.HomeUrl);

        var mine = Open(settings, "alicepw");
        // The random name keeps runs on the shared server from clashing.
        var name = "Book " + Guid.NewGuid().ToString("N");
        var created = await mine.CreateBookAsync(name, default);
        try
        {
            Assert.Contains(await tried.VerifyAsync(default), b => b.Href == created.Id && b.Name == name);
            var data = new AccountData();
            await mine.SyncAsync(data, default);
            var book = Assert.Single(data.Books, b => b.Id == created.Id);
            Assert.Null(mine.CheckCanChangeBook(book, delete: false));

            var ann = new ContactData { FirstName = "Ann", LastName = "Lee" };
            var vcf = ContactWriter.Create(ann).Serialize();
            // A new card is written with no ETag and true. The later update passes the previous
            // ETag and false.
            var first = Stored(await mine.PutAsync(book, mine.NewHref(book, ann.Uid), vcf, null, true, default), vcf);
            Assert.NotNull(first.ETag);
            book.Cards.Add(first);

            // A second account with fresh settings stands in for another device syncing the same
            // data.
            var other = Open(Alice(), "alicepw");
            var theirs = new AccountData();
            await other.SyncAsync(theirs, default);
            var seen = Assert.Single(Assert.Single(theirs.Books, b => b.Id == created.Id).Cards);
            Assert.Equal((first.Href, first.ETag), (seen.Href, seen.ETag));

            var card = VCardParser.ParseOne(first.Vcf);
            var changed = ContactReader.Read(card);
            changed.JobTitle = "Engineer";
            ContactWriter.Apply(card, changed);
            var second = Stored(await mine.PutAsync(book, first.Href, card.Serialize(), first.ETag, false, default), card.Serialize());
            // Each accepted write gives the card a new ETag, which is what later writes must
            // quote.
            Assert.NotEqual(first.ETag, second.ETag);
            book.Cards[0] = second;
            // A write based on the old version is refused rather than overwriting the new one.
            var stale = await Assert.ThrowsAsync<AppException>(() => mine.PutAsync(book, first.Href, vcf, first.ETag, false, default));
            Assert.True(stale.IsConflict);

            await other.SyncAsync(theirs, default);
            seen = Assert.Single(Assert.Single(theirs.Books, b => b.Id == created.Id).Cards);
            Assert.Equal("Engineer", ContactReader.Read(VCardParser.ParseOne(seen.Vcf)).JobTitle);

            // Deleted on the other side, the book is empty again, as it was at this side's last
            // sync, and radicale's CTag (a hash of the content) is the same as then.
            await other.DeleteAsync(theirs.Books.Single(b => b.Id == created.Id), seen.Href, seen.ETag, default);
            await mine.SyncAsync(data, default);
            Assert.Empty(Assert.Single(data.Books, b => b.Id == created.Id).Cards);

            await mine.RenameBookAsync(book, name + " renamed", default);
            await other.SyncAsync(theirs, default);
            Assert.Equal(name + " renamed", Assert.Single(theirs.Books, b => b.Id == created.Id).Name);
        }
        finally
        {
            // The book is removed even when an assertion fails, so failed runs leave nothing
            // behind.
            await mine.DeleteBookAsync(created, default);
        }
        var after = new AccountData();
        await mine.SyncAsync(after, default);
        Assert.DoesNotContain(after.Books, b => b.Id == created.Id);
    }

    [Fact]
    public async Task ARefusedPasswordSaysSo()
    {
        var e = await Assert.ThrowsAsync<AppException>(() => Open(Alice(), "wrong").SyncAsync(new AccountData(), default));
        Assert.True(e.IsAuthentication);
        Assert.Contains("didn't accept the user name or password", e.Message);
    }

    [Fact]
    public async Task AnUnreachableServerSaysSo()
    {
        var e = await Assert.ThrowsAsync<AppException>(() =>
            ((CardDavAccount)Open(Alice("http://127.0.0.1:9/"), "alicepw")).VerifyAsync(default));
        // A network failure must not be reported as a rejected password. Port 9 is where the test
        // expects no server.
        Assert.False(e.IsAuthentication);
        Assert.Contains("127.0.0.1", e.Message);
    }

    [Fact]
    public void ServerAddressesAreCompleted()
    {
        // Surrounding spaces are trimmed, https is assumed when no scheme is given, and a trailing
        // slash is added.
        Assert.Equal("https://carddav.example.com/", CardDavAccount.NormalizeServer(" carddav.example.com ").AbsoluteUri);
        Assert.Equal("http://127.0.0.1:5232/", CardDavAccount.NormalizeServer("http://127.0.0.1:5232").AbsoluteUri);
        // Schemes other than http and https are rejected with an AppException.
        Assert.Throws<AppException>(() => CardDavAccount.NormalizeServer("ftp://example.com"));
    }
}
