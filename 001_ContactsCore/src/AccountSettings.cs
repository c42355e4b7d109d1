using System.Text.Json.Serialization;

namespace Contacts.Core;

/// <summary>One account as saved in state.json: which service, where, and as whom.</summary>
public sealed class AccountSettings
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public AccountKind Kind { get; set; }
    public string Name { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string ServerUrl { get; set; } = string.Empty;
    /// <summary>Where discovery found the address books; null until found.</summary>
    public string? HomeUrl { get; set; }
    /// <summary>The <see cref="Accounts.CardDavProvider"/> Id a CardDAV account was added with.</summary>
    public string? Provider { get; set; }
    /// <summary>The account's own OAuth registration, when it has one.</summary>
    public string? ClientId { get; set; }
    /// <summary>MSAL's home account id for a Microsoft account.</summary>
    public string? MicrosoftAccountId { get; set; }

    [JsonIgnore]
    public string DisplayName => Name.Trim().Length > 0 ? Name.Trim()
        : Kind == AccountKind.Local ? "Local Contacts" : UserName;
}

/// <summary>One account's address books and cards, as kept between syncs.</summary>
public sealed class AccountData
{
    public DateTime? LastSyncUtc { get; set; }
    public List<AddressBookInfo> Books { get; set; } = [];
}

/// <summary>One address book: a CardDAV collection URL, an EWS folder id or a Graph folder id.</summary>
public sealed class AddressBookInfo
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public bool ReadOnly { get; set; }
    public bool IsDefault { get; set; }
    /// <summary>The server's change marker for the whole book (EWS keeps its SyncState here).</summary>
    public string? CTag { get; set; }
    public int Order { get; set; }
    public List<StoredCard> Cards { get; set; } = [];
}

/// <summary>One card as the server holds it: its address, tag and vCard text.</summary>
public sealed class StoredCard
{
    public string Href { get; set; } = string.Empty;
    public string? ETag { get; set; }
    public string Vcf { get; set; } = string.Empty;
    /// <summary>The ETag the card had when its separately fetched picture was last read.</summary>
    public string? PhotoETag { get; set; }
}
