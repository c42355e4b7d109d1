using System.Net;
using MailKit;
using MailKit.Security;
using IxvaRen;
using IxvaRen.Secrets;
using IxvaRen.SignIn;

namespace Mail.Core.Protocols;

/// <summary>
/// Authenticates an already-connected MailKit client for an account. For password/app-password
/// accounts this reads the account's secret from its store and hands it over as a
/// <see cref="NetworkCredential"/> with the right user name; for OAuth accounts it gets a valid
/// access token (refreshing what's needed) and passes it over SASL XOAUTH2, so the same code path
/// serves either provider.
/// </summary>
internal sealed class Credentials(ISecretStore secrets, OAuthService? oauth)
{
    /// <summary>
    /// Public so callers can reach the same store the credentials are read from.
    /// </summary>
    public ISecretStore Secrets { get; } = secrets;

    public async Task AuthenticateAsync(
        IMailService client, AccountSettings account, bool outgoing, CancellationToken ct)
    {
        // The incoming and outgoing servers may each sign in under a different user name.
        var user = outgoing ? account.OutgoingUserName : account.IncomingUserName;

        if (account.Auth == AuthMethod.OAuth2)
        {
            if (oauth is null)
                throw new AppException("OAuth sign-in isn't available.");

            // Refreshing may store a new refresh token in Secrets as a side effect.
            var token = await oauth.GetAccessTokenAsync(account, Secrets, ct);
            try
            {
                await client.AuthenticateAsync(new SaslMechanismOAuth2(user, token), ct);
            }
            catch (AuthenticationException exception)
            {
                // The token stopped working: forget it so the next sign-in starts afresh.
                oauth.Forget(account.Id);
                // Falls back to "OAuth" when the provider id isn't a built-in one.
                var provider = MailOAuthProvider.ById(account.OAuthProvider)?.Name ?? "OAuth";
                // A case-sensitive check against the "microsoft" id picks the hint shown to the
                // user.
                var hint = account.OAuthProvider == "microsoft"
                    ? "IMAP, POP or authenticated SMTP may be turned off for this mailbox (an administrator can turn them on)."
                    : "Check that IMAP is turned on in your mail settings.";
                throw new AppException($"The mail server didn't accept the {provider} sign-in for {user}. {hint}", exception);
            }
            return;
        }

        // When outgoing reuses the incoming credentials, the outgoing key is never read.
        var key = outgoing && account.OutgoingUsesIncomingCredentials
            ? SecretKeys.Incoming(account.Id)          // outgoing reuses the incoming login
            : outgoing ? SecretKeys.Outgoing(account.Id)
            : SecretKeys.Incoming(account.Id);

        // A missing secret is sent as an empty password, so the server refuses the sign-in rather
        // than it failing here.
        var password = Secrets.Get(key) ?? string.Empty;
        await client.AuthenticateAsync(new NetworkCredential(user, password), ct);
    }

    /// <summary>
    /// OAuth accounts always count as having a secret, since their token is fetched when they
    /// connect. For the others, the secret must exist and not be empty.
    /// </summary>
    public bool HasOutgoingSecret(AccountSettings account) => account.Auth == AuthMethod.OAuth2
        ? true
        : !string.IsNullOrEmpty(account.OutgoingUsesIncomingCredentials
            ? Secrets.Get(SecretKeys.Incoming(account.Id))
            : Secrets.Get(SecretKeys.Outgoing(account.Id)));
}
