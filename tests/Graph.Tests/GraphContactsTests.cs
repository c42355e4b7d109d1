/*
 * Exercises GraphContactAccount end to end against the servers started by the shared StandIns
 * fixture. A signed-in token drives an address-book and contact round trip: create, sync, update,
 * photo read and delete. A revoked token must surface as an authentication error.
 * StandInsCollection puts every class that names it into one xUnit collection, so they all receive
 * the same StandIns instance. After each change the test syncs into AccountData and reads the
 * results back from it, so the assertions check what the account reports rather than what was
 * sent.
 */
using Contacts.Core;
using Contacts.Core.Accounts;
using Contacts.Core.VCard;
using IxvaRen;

namespace Graph.Tests;

/// <summary>One set of stand-ins for all test classes: the settings are process-wide, and the CA first read is the one trusted.</summary>
[CollectionDefinition(Name)]
public sealed class StandInsCollection : ICollectionFixture<StandIns>
{
    /// <summary>
    /// Test classes join the shared fixture by passing exactly this name to [Collection].
    /// </summary>
    public const string Name = "stand-ins";
}

[Collection(StandInsCollection.Name)]
public sealed class GraphContactsTests(StandIns standIns)
{
    /// <summary>
    /// The token provider ignores its argument and returns the given token, so each test decides
    /// which token is sent; requests go through the fixture's HttpClient.
    /// </summary>
    GraphContactAccount Account(string token) => new(new AccountSettings { Kind = AccountKind.OAuthMicrosoft, UserName = "alice@localhost" },
        _ => Task.FromResult(token), standIns.Http);

    /// <summary>
    /// Parses the stored vCard text and maps it to ContactData, so assertions compare fields rather
    /// than raw card text.
    /// </summary>
    static ContactData Read(StoredCard card) => ContactReader.Read(VCardParser.ParseOne(card.Vcf));

    [Fact]
    public async Task BookAndContactAreCreatedChangedAndDeleted()
    {
        var account = Account(await standIns.SignInAsync());
        var ct = StandIns.Soon;
        // A GUID suffix makes the book name unique, so books left by earlier runs on the same
        // server can't be mistaken for this one.
        var name = "Graph " + Guid.NewGuid().ToString("N");
        var created = await account.CreateBookAsync(name, ct);
        var data = new AccountData();
        await account.SyncAsync(data, ct);
        // The built-in default book must come first in the synced list, ahead of any created book.
        Assert.True(data.Books[0] is { Id: GraphContactAccount.DefaultBookId, IsDefault: true });
        var book = data.Books.Single(b => b.Id == created.Id);
        Assert.Equal(name, book.Name);

        var contact = new ContactData { FirstName = "Ann", LastName = "Lee" };
        contact.Emails.Add(new LabeledValue("other", "ann@example.com"));
        // A new card has no ETag yet, so null is passed here; the update below passes the ETag
        // read back from the sync instead.
        var saved = await account.PutAsync(book, account.NewHref(book, "u1"), ContactWriter.Create(contact).Serialize(), null, true, ct);
        await account.SyncAsync(data, ct);
        var card = Assert.Single(data.Books.Single(b => b.Id == created.Id).Cards);
        // The href and ETag returned by the put must match what a later sync lists, so later edits
        // can quote that ETag.
        Assert.Equal((saved.Href, saved.ETag), (card.Href, card.ETag));
        Assert.Equal(["ann@example.com"], Read(card).Emails.Select(e => e.Value));

        // A changed name, a cleared email and a new picture; the picture comes back by itself.
        var changed = Read(card);
        changed.LastName = "Berg";
        changed.Emails.Clear();
        changed.Photo = [0x89, 0x50, 0x4E, 0x47];
        changed.PhotoType = "image/png";
        book = data.Books.Single(b => b.Id == created.Id);
        // The ETag from the last sync goes with the update, and the assertion below expects the
        // server to hand back a different one.
        var resaved = await account.PutAsync(book, card.Href, ContactWriter.Create(changed).Serialize(), card.ETag, false, ct);
        Assert.NotEqual(card.ETag, resaved.ETag);
        await account.SyncAsync(data, ct);
        var again = Read(Assert.Single(data.Books.Single(b => b.Id == created.Id).Cards));
        Assert.Equal(("Ann", "Berg"), (again.FirstName, again.LastName));
        Assert.Empty(again.Emails);
        // The photo is fetched separately, by the card's href, and must come back with the same
        // bytes and media type.
        var photo = await account.GetPhotoAsync(book, card.Href, ct);
        Assert.Equal(changed.Photo, photo!.Data);
        Assert.Equal("image/png", photo.MediaType);

        // The delete quotes resaved.ETag, the newest version, not the ETag from the first sync.
        await account.DeleteAsync(book, card.Href, resaved.ETag, ct);
        await account.SyncAsync(data, ct);
        Assert.Empty(data.Books.Single(b => b.Id == created.Id).Cards);
        // The book is removed only after its card, and a final sync confirms it is gone from the
        // list.
        await account.DeleteBookAsync(book, ct);
        await account.SyncAsync(data, ct);
        Assert.DoesNotContain(data.Books, b => b.Id == created.Id);
    }

    [Fact]
    public async Task RefusedTokenAsksToSignInAgain()
    {
        var token = await standIns.SignInAsync();
        // The token is revoked at the issuing server before it is ever used, so the first request
        // made with it is refused.
        await standIns.RevokeAsync(token);

        var error = await Assert.ThrowsAsync<AppException>(() => Account(token).SyncAsync(new AccountData(), StandIns.Soon));

        // The refusal must be marked as an authentication problem, and its message must tell the
        // user to sign in again.
        Assert.True(error.IsAuthentication);
        Assert.Contains("sign in again", error.Message);
    }
}
