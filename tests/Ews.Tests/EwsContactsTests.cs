using Contacts.Core;
using Contacts.Core.Accounts;
using Contacts.Core.VCard;
using EwsServer;
using IxvaRen;
using IxvaRen.Secrets;

namespace Ews.Tests;

/// <summary>Contacts' Exchange account against the EWS stand-in (stubs/EwsServer), started for each test.</summary>
public class EwsContactsTests
{
    static readonly CancellationToken None = CancellationToken.None;

    public static Task<EwsStandIn> StartAsync() => EwsHttps.StartAsync("alice:alicepw", "bob:bobpw");

    /// <summary>The account the way the program makes it: through the factory, its password in the store.</summary>
    static IContactAccount Open(EwsStandIn server, string user = "alice", string? password = null)
    {
        // Typed into the editor as a bare https address: the client adds the EWS path itself.
        var settings = new AccountSettings { Kind = AccountKind.Exchange, UserName = user, ServerUrl = server.EwsUrl.GetLeftPart(UriPartial.Authority) };
        var secrets = new MemorySecretStore();
        secrets.Set(SecretKeys.Password(settings.Id), password ?? user + "pw");
        return new ContactAccountFactory(secrets, new HttpClient()).Create(settings);
    }

    static string Card(ContactData c) => ContactWriter.Create(c).Serialize();

    static ContactData Read(StoredCard card) => ContactReader.Read(VCardParser.ParseOne(card.Vcf));

    [Fact]
    public async Task BooksAndContactsMadeByOneAccountAreSeenByAnother()
    {
        await using var server = await StartAsync();
        var mine = Open(server);
        Assert.Equal(1, await ((EwsContactAccount)mine).VerifyAsync(None));
        var created = await mine.CreateBookAsync("Friends", None);

        var data = new AccountData();
        await mine.SyncAsync(data, None);
        Assert.Equal(["Contacts", "Friends"], data.Books.Select(b => b.Name));
        Assert.True(data.Books[0].IsDefault);
        Assert.NotNull(mine.CheckCanChangeBook(data.Books[0], delete: true));
        var book = data.Books[1];
        Assert.Equal(created.Id, book.Id);

        var ann = new ContactData
        {
            FirstName = "Ann", LastName = "Lee", Note = "met at the fair",
            Emails = [new LabeledValue("work", "ann@example.org")], Phones = [new LabeledValue("mobile", "+1 555 0100")],
            Photo = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3], PhotoType = "image/jpeg",
        };
        var saved = await mine.PutAsync(book, mine.NewHref(book, ann.Uid), Card(ann), null, true, None);
        Assert.Equal("Lee", ContactReader.Read(VCardParser.ParseOne(saved.Vcf!)).LastName);

        var other = Open(server);
        var theirs = new AccountData();
        await other.SyncAsync(theirs, None);
        var card = Assert.Single(theirs.Books[1].Cards);
        Assert.Equal(saved.Href, card.Href);
        Assert.Equal(saved.ETag, card.ETag);
        var seen = Read(card);
        Assert.Equal(("Ann", "met at the fair", "ann@example.org", "+1 555 0100"),
            (seen.FirstName, seen.Note, seen.Emails.Single().Value, seen.Phones.Single().Value));
        Assert.Equal(ann.Photo, (await other.GetPhotoAsync(theirs.Books[1], card.Href, None))!.Data);

        // An edit sends only what changed; the other account's next sync picks it up from its sync state.
        seen.LastName = "Leigh";
        seen.Phones = [];
        var edited = await other.PutAsync(theirs.Books[1], card.Href, Card(seen), card.ETag, false, None);
        Assert.NotEqual(card.ETag, edited.ETag);
        // The synced card carries no photo; an edit leaves the stored one alone.
        Assert.Equal(ann.Photo, ContactReader.Read(VCardParser.ParseOne(edited.Vcf!)).Photo);
        await mine.SyncAsync(data, None);
        var now = Read(Assert.Single(data.Books[1].Cards));
        Assert.Equal(("Leigh", 0), (now.LastName, now.Phones.Count));

        await mine.DeleteAsync(data.Books[1], card.Href, edited.ETag, None);
        await other.SyncAsync(theirs, None);
        Assert.Empty(theirs.Books[1].Cards);

        await mine.RenameBookAsync(data.Books[1], "Old friends", None);
        await other.SyncAsync(theirs, None);
        Assert.Equal("Old friends", theirs.Books[1].Name);
        await mine.DeleteBookAsync(data.Books[1], None);
        await other.SyncAsync(theirs, None);
        Assert.Equal(["Contacts"], theirs.Books.Select(b => b.Name));
    }

    [Fact]
    public async Task RefusalsComeBackAsTheCodesMessages()
    {
        await using var server = await StartAsync();
        var wrong = await Assert.ThrowsAsync<AppException>(() => ((EwsContactAccount)Open(server, password: "nope")).VerifyAsync(None));
        Assert.True(wrong.IsAuthentication);
        // Over plain http the password doesn't go out with Basic, so a server that asks only for Basic refuses it.
        await using (var plain = await EwsStandIn.StartAsync(0, null, ["alice:alicepw"]))
            Assert.True((await Assert.ThrowsAsync<AppException>(() => ((EwsContactAccount)Open(plain)).VerifyAsync(None))).IsAuthentication);

        // Bob's mailbox is his own: alice's folders and contacts are not in it.
        var alice = Open(server);
        var data = new AccountData();
        await alice.SyncAsync(data, None);
        var book = data.Books[0];
        var ann = new ContactData { FirstName = "Ann" };
        var first = await alice.PutAsync(book, alice.NewHref(book, ann.Uid), Card(ann), null, true, None);
        var bobs = new AccountData();
        await Open(server, "bob").SyncAsync(bobs, None);
        Assert.Empty(Assert.Single(bobs.Books).Cards);

        // A save from a stale copy is a conflict; deleting what is already gone is done.
        await alice.SyncAsync(data, None);
        ann.FirstName = "Anna";
        await alice.PutAsync(data.Books[0], first.Href, Card(ann), first.ETag, false, None);
        ann.FirstName = "Annie";
        var stale = await Assert.ThrowsAsync<AppException>(() => alice.PutAsync(data.Books[0], first.Href, Card(ann), first.ETag, false, None));
        Assert.True(stale.IsConflict);
        await alice.DeleteAsync(data.Books[0], first.Href, null, None);
        await alice.DeleteAsync(data.Books[0], first.Href, null, None);
        var missing = await Assert.ThrowsAsync<AppException>(() => alice.RenameBookAsync(new AddressBookInfo { Id = "gone" }, "x", None));
        Assert.True(missing.IsNotFound);
    }
}
