namespace Contacts.Core.Accounts;

/// <summary>The identity and envelope a saved contact card carries back.</summary>
public sealed record SavedCard(string Href, string? ETag, string? Vcf = null);

/// <summary>A contact's photo and its media type.</summary>
public sealed record ContactPhoto(byte[] Data, string MediaType);
