namespace Contacts.Core.Accounts;

/// <summary>The names an account's secrets are kept under in the secret store.</summary>
public static class SecretKeys
{
    /// <summary>
    /// "N" writes the id as 32 hex digits with no hyphens, so every key begins with the same text
    /// Prefix gives.
    /// </summary>
    public static string Password(Guid accountId)     => $"{accountId:N}:password";
    public static string RefreshToken(Guid accountId) => $"{accountId:N}:oauth-refresh";
    public static string ClientSecret(Guid accountId) => $"{accountId:N}:oauth-client-secret";

    /// <summary>The common prefix, so everything belonging to one account can be wiped at once.</summary>
    public static string Prefix(Guid accountId) => $"{accountId:N}:";
}
