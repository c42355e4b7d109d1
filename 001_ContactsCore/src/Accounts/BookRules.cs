namespace Contacts.Core.Accounts;

/// <summary>
/// The user-facing wording for what a provider allows of its address books.
/// </summary>
public static class BookRules
{
    /// <summary>
    /// These are shown to the user as they stand, so changing the text changes what people read,
    /// not any behaviour.
    /// </summary>
    public const string ReadOnly = "This address book is read-only.";
    public const string MainBook = "This is the account's main address book, which can't be deleted.";
    public const string MainFolder = "This is the account's main Contacts folder, which can't be renamed or deleted.";

    /// <summary>The message for a provider that keeps a single address book.</summary>
    public static string OneBook(string service) =>
        service + " keeps one address book for each account, so Contacts can't make, rename or delete address books there.";
}
