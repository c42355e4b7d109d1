using System.Net.Http.Headers;
using IxvaRen;
using IxvaRen.Secrets;
using IxvaRen.SignIn;
using IxvaRen.Updates;

namespace Contacts.Core.Accounts;

/// <summary>Identity for Contacts: its update product and app identity.</summary>
public static class ContactsApp
{
    /// <summary>
    /// Both values identify this app to IxvaRen's update and sign-in services, so changing them
    /// changes how those services see it.
    /// </summary>
    public static readonly UpdateProduct Updates = new("Norridor Contacts", "Contacts", "www.obtara.example/#contacts");
    public static readonly AppIdentity Identity = new("Contacts", "com.obtara.contacts");
}

/// <summary>The OAuth providers Contacts signs in with.</summary>
public static class SignInProviders
{
    /// <summary>Google's contacts over CardDAV.</summary>
    public static readonly OAuthProvider Google = OAuthProvider.Google("https://www.googleapis.com/auth/carddav");
}

/// <summary>
/// Linking Contacts' accounts to IxvaRen's OAuth, with Contacts' naming for the secrets kept with
/// each account.
/// </summary>
public static class OAuthAccounts
{
    /// <summary>The app to ask with, with the account's own registration and secret applied.</summary>
    public static OAuthClient ClientFor(this OAuthService oauth, OAuthProvider provider, AccountSettings account, ISecretStore secrets)
    {
        // An account's own registration wins, and its client secret comes from the secret store
        // under that account's id; an empty or null id falls back to the built-in app.
        if (!string.IsNullOrEmpty(account.ClientId))
            return new OAuthClient(account.ClientId, secrets.Get(SecretKeys.ClientSecret(account.Id)));
        return oauth.BuiltInClient(provider);
    }

    /// <summary>Fresh access to an account's contacts, with its refresh token read from and kept in its secrets.</summary>
    public static Task<string> GetAccessTokenAsync(this OAuthService oauth, OAuthProvider provider, AccountSettings account,
        ISecretStore secrets, CancellationToken ct) =>
        oauth.GetAccessTokenAsync(provider, new OAuthAccount(account.Id, oauth.ClientFor(provider, account, secrets),
            secrets.Get(SecretKeys.RefreshToken(account.Id)),
            token => secrets.Set(SecretKeys.RefreshToken(account.Id), token)), ct);
}

/// <summary>
/// Microsoft sign-in for Contacts' accounts: IxvaRen's <see cref="MicrosoftSignIn"/> with Contacts'
/// scopes and identity on top.
/// </summary>
public sealed class MicrosoftAuth(string cacheDirectory, string clientId)
{
    /// <summary>
    /// The scopes and identity are fixed here when the sign-in is built; accounts vary only by
    /// client id.
    /// </summary>
    private readonly MicrosoftSignIn _signIn = new(cacheDirectory, clientId, Scopes, ContactsApp.Identity);

    /// <summary>The shared registration, fixed when this was built.</summary>
    public string ClientId => _signIn.ClientId;
    /// <summary>See <see cref="MicrosoftSignIn.IsAvailable"/>.</summary>
    public bool IsAvailable => _signIn.IsAvailable;
    /// <summary>The app an account acts on: its own id when it has one, else the shared one.</summary>
    public string ClientIdFor(AccountSettings account) => _signIn.ClientIdFor(account.ClientId);

    /// <summary>
    /// Sign-in takes a client id directly because a new account has no settings to read one from
    /// yet.
    /// </summary>
    public Task<(string HomeAccountId, string UserName)> SignInAsync(string clientId, string? loginHint, CancellationToken ct) =>
        _signIn.SignInAsync(clientId, loginHint, ct);
    public Task<string> GetTokenAsync(AccountSettings account, CancellationToken ct) =>
        _signIn.GetTokenAsync(Of(account), ct);
    public Task SignOutAsync(AccountSettings account) => _signIn.SignOutAsync(Of(account));

    /// <summary>
    /// Token and sign-out lookups are keyed by the account's effective client id, Microsoft account
    /// id and user name, so changing any of these loses its cached sign-in.
    /// </summary>
    private MicrosoftAccount Of(AccountSettings account) =>
        new(ClientIdFor(account), account.MicrosoftAccountId, account.UserName);

    /// <summary>The Microsoft Graph permissions Contacts asks for.</summary>
    public static readonly string[] Scopes = ["https://graph.microsoft.com/Contacts.ReadWrite", "https://graph.microsoft.com/User.Read"];
}
