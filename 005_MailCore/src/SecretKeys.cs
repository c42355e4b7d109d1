namespace Mail.Core;

/// <summary>
/// How an account's secrets are keyed within a store. Scoping every key by account
/// means one secret store serves the whole set of accounts.
/// </summary>
public static class SecretKeys
{
    /// <summary>
    /// "N" writes the id as 32 hex digits with no hyphens, so every key begins with the same text
    /// Prefix gives.
    /// </summary>
    public static string Incoming(Guid accountId)            => $"{accountId:N}:incoming";
    public static string Outgoing(Guid accountId)            => $"{accountId:N}:outgoing";
    public static string OAuthRefreshToken(Guid accountId)   => $"{accountId:N}:oauth-refresh";
    public static string OAuthClientSecret(Guid accountId)   => $"{accountId:N}:oauth-client-secret";

    /// <summary>The common prefix, so everything belonging to one account can be wiped at once.</summary>
    public static string Prefix(Guid accountId) => $"{accountId:N}:";
}
