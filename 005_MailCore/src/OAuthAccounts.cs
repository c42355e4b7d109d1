using IxvaRen;
using IxvaRen.Secrets;
using IxvaRen.SignIn;

namespace Mail.Core;

/// <summary>
/// Glue between an <see cref="AccountSettings"/> and IxvaRen.Core's OAuth machinery.
/// </summary>
public static class OAuthAccounts
{
    /// <summary>The <see cref="OAuthClient"/> for account — the built-in one, or one the user registered.</summary>
    public static OAuthClient? ClientFor(this OAuthService oauth, AccountSettings account, ISecretStore secrets)
    {
        // An account whose provider id isn't a built-in one gets no client at all.
        if (MailOAuthProvider.ById(account.OAuthProvider) is not { } provider) return null;

        // A non-empty client id means the user registered their own client, whose secret is kept
        // under the account's key; otherwise the built-in client is used.
        return account.OAuthClientId.Length > 0
            ? new OAuthClient(account.OAuthClientId, secrets.Get(SecretKeys.OAuthClientSecret(account.Id)))
            : oauth.BuiltInClient(provider);
    }

    /// <summary>
    /// A fresh access token for account, refreshing what's needed; the new refresh token
    /// goes back to the account's store.
    /// </summary>
    public static Task<string> GetAccessTokenAsync(
        this OAuthService oauth, AccountSettings account, ISecretStore secrets, CancellationToken ct)
    {
        // Fails early with a message the user can act on, before any token is asked for.
        var provider = MailOAuthProvider.ById(account.OAuthProvider)
            ?? throw new AppException("This account's sign-in provider isn't known. Edit the account and sign in again.");

        // The client isn't null here, because ClientFor only returns null when the provider is
        // unknown, which was ruled out above.
        return oauth.GetAccessTokenAsync(provider, new OAuthAccount(
            account.Id,
            oauth.ClientFor(account, secrets)!,
            secrets.Get(SecretKeys.OAuthRefreshToken(account.Id)),
            token => secrets.Set(SecretKeys.OAuthRefreshToken(account.Id), token)), ct);
    }
}
