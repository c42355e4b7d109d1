/*
 * Implements the account interface for contacts kept only on this device, where every server
 * operation finishes at once without any network call. The caller's AccountData is the only store,
 * and this class never reads contacts from it. Sync only makes sure a book exists and records the
 * time.
 */
using IxvaRen;

namespace Contacts.Core.Accounts;

/// <summary>
/// The account that lives only on this device. There's no connection to make, so its sync
/// is just a confirmation and its address books are whatever it holds.
/// </summary>
public sealed class LocalContactAccount : IContactAccount
{
    public LocalContactAccount(AccountSettings settings) => Settings = settings;

    public AccountSettings Settings { get; }
    public bool SupportsGroups => true;
    public bool FetchesPhotosSeparately => false;

    public Task SyncAsync(AccountData data, CancellationToken ct)
    {
        // An empty account gets one default book named "Contacts", so there is somewhere to save.
        // Existing books are left untouched, so repeated syncs add no duplicates.
        if (data.Books.Count == 0)
            data.Books.Add(new AddressBookInfo { Name = "Contacts", IsDefault = true });
        data.LastSyncUtc = DateTime.UtcNow;
        return Task.CompletedTask;
    }

    /// <summary>
    /// A card's address is the contact's uid plus ".vcf", so uid "abc" becomes "abc.vcf".
    /// </summary>
    public string NewHref(AddressBookInfo book, string uid) => uid + ".vcf";
    public string? CheckCanSave(ContactData contact) => null;

    /// <summary>
    /// Each save returns the same href with a new random tag of 32 hex digits and a null text.
    /// </summary>
    public Task<SavedCard> PutAsync(AddressBookInfo book, string href, string vcf, string? etag, bool isNew, CancellationToken ct) =>
        Task.FromResult(new SavedCard(href, Guid.NewGuid().ToString("N"), null));

    public Task DeleteAsync(AddressBookInfo book, string href, string? etag, CancellationToken ct) => Task.CompletedTask;

    public Task<ContactPhoto?> GetPhotoAsync(AddressBookInfo book, string href, CancellationToken ct) => Task.FromResult<ContactPhoto?>(null);

    public string? CheckCanCreateBooks() => null;
    public string? CheckCanChangeBook(AddressBookInfo book, bool delete) => null;
    public Task<AddressBookInfo> CreateBookAsync(string name, CancellationToken ct) =>
        Task.FromResult(new AddressBookInfo { Name = name });
    public Task RenameBookAsync(AddressBookInfo book, string name, CancellationToken ct) => Task.CompletedTask;
    public Task DeleteBookAsync(AddressBookInfo book, CancellationToken ct) => Task.CompletedTask;
}
