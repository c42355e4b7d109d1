using System.Net.Http;
using IxvaRen.Secrets;
using IxvaRen.SignIn;

namespace Contacts.Core.Accounts;

/// <summary>
/// Builds a provider from saved settings. This is the one place that knows
/// how each provider is wired up, so the app project never sees a request.
/// </summary>
public sealed class ContactAccountFactory
{
    readonly HttpClient http;

    public ContactAccountFactory(ISecretStore secrets, HttpClient http, OAuthService? oauth = null, MicrosoftAuth? microsoft = null)
    {
        this.http = http;
        Secrets = secrets;
        OAuth = oauth;
        Microsoft = microsoft;
    }

    public ISecretStore Secrets { get; }

    /// <summary>The OAuth sign-in service. Null until the app installs one.</summary>
    public OAuthService? OAuth { get; }

    /// <summary>Microsoft with this build's client ID. Null in the core project.</summary>
    public MicrosoftAuth? Microsoft { get; }

    /// <summary>
    /// True when this build can run the Google sign-in at all — it ships a
    /// client ID. False is the "built from source, no ID given" case, and the
    /// dialog says so before anything is saved rather than waiting for the
    /// first restore to fail.
    /// </summary>
    public bool CanUseGoogle => OAuth?.BuiltInClient(SignInProviders.Google) is not null;

    /// <summary>
    /// True when this build can run the Microsoft sign-in.
    /// </summary>
    public bool CanUseMicrosoft => Microsoft?.IsAvailable == true;

    /// <summary>
    /// Any kind not listed, including an unset one, falls back to local storage.
    /// </summary>
    public IContactAccount Create(AccountSettings settings) => settings.Kind switch
    {
        AccountKind.CardDav  => new CardDavAccount(settings, new CardDavClient(http, settings.UserName, Password(settings))),
        // Google speaks CardDAV too, signed in with OAuth instead of the
        // account password.
        AccountKind.OAuthGoogle => new CardDavAccount(settings, new CardDavClient(http, GoogleAuthorization(settings))),
        // Microsoft Graph, signed in through the Microsoft sign-in. A factory
        // built with no sign-in service gets a delegate that says so.
        AccountKind.OAuthMicrosoft => new GraphContactAccount(
            settings,
            ct => MicrosoftOrThrow(settings).GetTokenAsync(settings, ct),
            http),
        AccountKind.Exchange => new EwsContactAccount(settings, Password(settings)),
        _                      => new LocalContactAccount(settings),
    };

    /// <summary>
    /// A provider for a password that has not been saved yet — "Test" is
    /// pressed while the dialog is still open. Built directly rather than by
    /// mutating the factory, because the factory is shared and replacing its
    /// password would change every other account while this one was being
    /// tried.
    /// </summary>
    public IContactAccount CreateWithPassword(AccountSettings settings, string password) => settings.Kind switch
    {
        AccountKind.CardDav  => new CardDavAccount(settings, new CardDavClient(http, settings.UserName, password)),
        AccountKind.Exchange => new EwsContactAccount(settings, password),
        _                      => Create(settings),
    };

    /// <summary>
    /// A Google provider whose tokens have not been through the secret store
    /// yet — "Test" is pressed while the dialog is still open. The refresh
    /// token goes into a pending store so the first request can both spend it
    /// and remember the rotated one it gets back.
    /// </summary>
    public CardDavAccount CreateGoogle(AccountSettings settings, OAuthSignIn signIn, string? clientSecret = null)
    {
        // Runs before anything else, so a build that cannot sign in to Google fails here, before
        // the pending store or the client is built.
        OAuthOrThrow(settings).Remember(settings.Id, signIn);

        // The refresh token is served from memory: a rotated token the first request writes back
        // replaces it here and never reaches the shared store.
        ISecretStore pending = new PendingSecret(Secrets, SecretKeys.RefreshToken(settings.Id), signIn.RefreshToken);
        // A custom client brings its own secret, which must not be saved with
        // the rest until the account is.
        if (!string.IsNullOrEmpty(settings.ClientId))
        {
            // Wraps the first pending store, so both keys are held in memory and every other key
            // still reaches the real store.
            pending = new PendingSecret(pending, SecretKeys.ClientSecret(settings.Id), clientSecret ?? string.Empty);
        }

        return new CardDavAccount(settings, new CardDavClient(http, GoogleAuthorization(settings, pending)));
    }

    /// <summary>
    /// An account with no saved password gets an empty string rather than null.
    /// </summary>
    string Password(AccountSettings settings) => Secrets.Get(SecretKeys.Password(settings.Id)) ?? string.Empty;

    /// <summary>
    /// With no store given, tokens are read from and written to the shared secret store.
    /// </summary>
    BearerAuthorization GoogleAuthorization(AccountSettings settings, ISecretStore? secrets = null) => new(
        ct => OAuthAccounts.GetAccessTokenAsync(OAuthOrThrow(settings), SignInProviders.Google, settings, secrets ?? Secrets, ct),
        // A refusal is one of two things: the stored sign-in has gone bad, or Google's API itself is switched
        // off for the account.
        forget: () => OAuth?.Forget(settings.Id),
        rejectedMessage: "Google didn't accept the sign-in. Choose Edit Account… and sign in again. " +
                  "If it keeps happening, check that the CardDAV API is turned on for this app.");

    OAuthService OAuthOrThrow(AccountSettings settings)
    {
        // A custom client ID lets the sign-in run even when this build ships no Google client ID;
        // a missing OAuth service always throws.
        if (OAuth is not { } oauth || (!CanUseGoogle && string.IsNullOrEmpty(settings.ClientId)))
        {
            throw new IxvaRen.AppException(
                "This copy of Contacts was built without a Google client ID, so it can't sign in to Google. " +
                "See “Microsoft and Google accounts” in the README.");
        }
        return oauth;
    }

    /// <summary>
    /// Fails with a message for a sign-in that cannot run, rather than the
    /// dialog swallowing it as "couldn't sign in".
    /// </summary>
    MicrosoftAuth MicrosoftOrThrow(AccountSettings settings)
    {
        // An empty client ID for this account is treated like a missing sign-in service, so the
        // message names the real cause.
        if (Microsoft is not { } auth || auth.ClientIdFor(settings).Length == 0)
        {
            throw new IxvaRen.AppException(
                "This copy of Contacts was built without a Microsoft application ID, so it can't sign in to " +
                "Microsoft 365 or Outlook.com. See “Microsoft and Google accounts” in the README.");
        }
        return auth;
    }

    /// <summary>
    /// Serves one key from memory and forwards the rest, so a provider built
    /// before the account has been saved can still read and write the
    /// credentials the user has typed. Pressing "Test" and then not saving
    /// must not have changed what the account had before.
    /// </summary>
    sealed class PendingSecret : ISecretStore
    {
        readonly ISecretStore inner;
        readonly string key;
        string _value;

        public PendingSecret(ISecretStore inner, string key, string value)
        {
            this.inner = inner;
            this.key = key;
            _value = value;
        }

        public string? Get(string k) => k == key ? _value : inner.Get(k);
        public void Set(string k, string v)
        {
            // A null value is kept as an empty string, so Get on the pending key never returns
            // null after a Set.
            if (k == key) { _value = v ?? string.Empty; }
            else inner.Set(k, v);
        }
        /// <summary>
        /// Removal is always forwarded and never clears the pending value, so it stays readable
        /// after the stored ones are removed.
        /// </summary>
        public void RemovePrefix(string prefix) => inner.RemovePrefix(prefix);
    }
}
