namespace Contacts.Core.Accounts;

/// <summary>
/// Hands a request its Authorization header, and is told when the server declines it.
/// </summary>
public interface IHttpAuthorization
{
    ValueTask<string> HeaderAsync(CancellationToken ct);
    /// <summary>
    /// Returns whether the request should be tried again; RejectedMessage holds the text to show
    /// when it shouldn't.
    /// </summary>
    bool Reject();
    string? RejectedMessage { get; }
}

/// <summary>
/// The one thing the shells see per account: its contacts and address books. Implementations read
/// and write the AccountData they're handed.
/// </summary>
public interface IContactAccount
{
    /// <summary>
    /// Implementations read their server, user name and client id from here.
    /// </summary>
    AccountSettings Settings { get; }

    /// <summary>The account can keep its own groups.</summary>
    bool SupportsGroups { get; }
    /// <summary>The account fetches cards' pictures with a separate request per card.</summary>
    bool FetchesPhotosSeparately { get; }

    /// <summary>Synchronize with the server and replace the account's address books and contacts.</summary>
    Task SyncAsync(AccountData data, CancellationToken ct);

    /// <summary>A new card's address, from its contact's identity.</summary>
    string NewHref(AddressBookInfo book, string uid);
    /// <summary>The reason a card can't be saved, if there is one.</summary>
    string? CheckCanSave(ContactData contact);

    /// <summary>Save a contact's card, returning where it now lives with its new tag and text.</summary>
    Task<SavedCard> PutAsync(AddressBookInfo book, string href, string vcf, string? etag, bool isNew, CancellationToken ct);

    /// <summary>Delete a contact's card from its address book.</summary>
    Task DeleteAsync(AddressBookInfo book, string href, string? etag, CancellationToken ct);

    /// <summary>A contact's picture, fetched on its own where the account stores it apart from the card.</summary>
    Task<ContactPhoto?> GetPhotoAsync(AddressBookInfo book, string href, CancellationToken ct);

    /// <summary>Why this account can't create an address book right now, if it can't.</summary>
    string? CheckCanCreateBooks();
    /// <summary>Why a book can't be deleted or renamed here, if it can't.</summary>
    string? CheckCanChangeBook(AddressBookInfo book, bool delete);
    /// <summary>
    /// Callers check CheckCanCreateBooks first; a non-null reason means this shouldn't be called.
    /// </summary>
    Task<AddressBookInfo> CreateBookAsync(string name, CancellationToken ct);
    /// <summary>
    /// Callers check CheckCanChangeBook with delete false first.
    /// </summary>
    Task RenameBookAsync(AddressBookInfo book, string name, CancellationToken ct);
    /// <summary>
    /// Callers check CheckCanChangeBook with delete true first, since a provider may allow renaming
    /// a book but not deleting it.
    /// </summary>
    Task DeleteBookAsync(AddressBookInfo book, CancellationToken ct);
}
