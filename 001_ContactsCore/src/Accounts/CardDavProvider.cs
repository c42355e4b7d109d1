namespace Contacts.Core.Accounts;

/// <summary>A CardDAV service with a known address, or <see cref="Other"/> for one the user types.</summary>
public sealed record CardDavProvider(string Id, string Name, string ServerUrl, string? PasswordHelpUrl, string Help)
{
    public static readonly CardDavProvider ICloud = new("icloud", "iCloud", "https://contacts.icloud.com/",
        "https://account.apple.com/account/manage",
        "Use your Apple Account email and an app-specific password, not your usual one.");

    public static readonly CardDavProvider Fastmail = new("fastmail", "Fastmail", "https://carddav.fastmail.com/",
        "https://app.fastmail.com/settings/security/apps",
        "Use your Fastmail address and an app password with CardDAV access.");

    public static readonly CardDavProvider Yahoo = new("yahoo", "Yahoo", "https://carddav.address.yahoo.com/",
        "https://login.yahoo.com/account/security",
        "Use your Yahoo address and an app password.");

    public static readonly CardDavProvider Other = new("other", "Other CardDAV server", string.Empty, null,
        "Any server that speaks CardDAV. Enter its address and your user name and password.");

    /// <summary>The provider saved under an id; an unknown or missing id is <see cref="Other"/>.</summary>
    public static CardDavProvider ById(string? id) =>
        new[] { ICloud, Fastmail, Yahoo }.FirstOrDefault(p => p.Id == id) ?? Other;
}
