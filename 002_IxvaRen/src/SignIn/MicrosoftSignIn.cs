using System.Diagnostics;
using System.Net;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;

namespace IxvaRen.SignIn;

/// <summary>The stored handle to an account: the app's ID, its home tenant-account ID, and the email to show; the token cache keeps the rest under the caller's cache directory.</summary>
public sealed record MicrosoftAccount(string ClientId, string HomeAccountId, string UserName);

/// <summary>
/// Microsoft sign-in for work, school and personal accounts (Microsoft 365 and Outlook.com).
/// It signs the user in through the system browser with a loopback redirect. Tokens are
/// cached per client ID under the caller's cache directory, in the platform's secret store
/// where there is one, and are refreshed silently.
/// </summary>
public sealed class MicrosoftSignIn
{
    private string? _cacheDirectory;
    private AppIdentity? _identity;
    /// <summary>
    /// There is one client application per client ID, each with its own cache file
    /// "msal-&lt;id&gt;.bin".
    /// </summary>
    private readonly Dictionary<string, IPublicClientApplication> _apps = [];
    /// <summary>
    /// Serialises creation so concurrent callers for one ID don't build two apps and register two
    /// caches on the same file.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public MicrosoftSignIn(string cacheDirectory, string clientId, IReadOnlyList<string> scopes,
        AppIdentity identity)
    {
        _cacheDirectory = cacheDirectory;
        _identity = identity;
        Scopes = scopes;
        ClientId = clientId;
    }

    /// <summary>The permissions asked for with each sign-in and token.</summary>
    public IReadOnlyList<string> Scopes { get; }

    /// <summary>
    /// The application (client) ID accounts sign in with by default; empty when this copy was
    /// built without one.
    /// </summary>
    public string ClientId { get; }

    /// <summary>Whether this copy was built with a client ID at all.</summary>
    public bool IsAvailable => ClientId.Length > 0;

    /// <summary>The client ID a stored account uses: its own, or this copy's default when it has none.</summary>
    public string ClientIdFor(string? own) => own is { Length: > 0 } ? own : ClientId;

    private async Task<IPublicClientApplication> AppAsync(string clientId)
    {
        // Checked before the gate, so a build without an ID fails without waiting.
        if (clientId.Length == 0)
            throw new AppException("This copy of " + _identity!.Name + " was built without a Microsoft application ID, so it can't sign in to Microsoft 365 or Outlook.com. The README says how to set one up.");
        await _gate.WaitAsync();
        try
        {
            if (_apps.TryGetValue(clientId, out var existing)) return existing;
            var builder = PublicClientApplicationBuilder.Create(clientId)
                .WithAuthority(AzureCloudInstance.AzurePublic, AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount)
                .WithRedirectUri("http://localhost");
            // A development launch signs in at the authority its settings name, without instance
            // discovery (which asks login.microsoftonline.com about the host).
            if (AppMode.Setting(_identity!, typeof(MicrosoftSignIn).Assembly, "MicrosoftAuthority") is { } authority)
                builder = builder.WithAuthority(authority).WithInstanceDiscovery(false);
            var app = builder.Build();
            try
            {
                // The refresh token lives in the platform's secret store where there is one;
                // a user-only file is the fallback.
                var cache = await MsalCacheHelper.CreateAsync(IxvaRen.Secrets.PlatformSecretStore.Properties(
                    _cacheDirectory!, "msal-" + clientId + ".bin", "microsoft-tokens", false, _identity!));
                // VerifyPersistence throws when the store can't be written and read back. The
                // throw sends control to the file fallback.
                cache.VerifyPersistence(); // catches a Linux machine with no secret service
                cache.RegisterCache(app.UserTokenCache);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Secure token cache unavailable (" + ex.Message + "); using a user-only file.");
                var fallback = await MsalCacheHelper.CreateAsync(IxvaRen.Secrets.PlatformSecretStore.Properties(
                    _cacheDirectory!, "msal-" + clientId + ".bin", "microsoft-tokens", true, _identity!));
                fallback.RegisterCache(app.UserTokenCache);
            }
            // Stored only after a cache is registered, so later callers never get an app without
            // one.
            _apps[clientId] = app;
            return app;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Signs a Microsoft user in through their system browser under the given client ID,
    /// showing the account picker and starting it on the login hint when one is given.
    /// It returns the account's home ID and user name.
    /// </summary>
    /// <exception cref="AppException">Cancelled, or the browser sign-in failed.</exception>
    /// <exception cref="OperationCanceledException">The caller's <paramref name="ct"/> was cancelled.</exception>
    public async Task<(string HomeAccountId, string UserName)> SignInAsync(
        string clientId, string? loginHint, CancellationToken ct)
    {
        var interactive = (await AppAsync(clientId)).AcquireTokenInteractive(Scopes)
            // Sign-in opens in the system browser rather than an embedded window.
            .WithUseEmbeddedWebView(false)
            .WithPrompt(Prompt.SelectAccount)
            .WithSystemWebViewOptions(new SystemWebViewOptions
            {
                // The page shown after the redirect names the app to return to.
                HtmlMessageSuccess = "<html><body style=\"font-family:-apple-system,'Segoe UI',system-ui,sans-serif;background:#F0F0F0;padding:64px 24px\"><div style=\"max-width:440px;margin:auto;background:#fff;border:1px solid #E0E0E0;border-radius:8px;padding:28px 32px\"><h2 style=\"margin:0 0 8px;color:#0B4F72;font-weight:600\">You're signed in</h2><p style=\"margin:0;color:#424242\">You can close this tab and return to " + WebUtility.HtmlEncode(_identity!.Name) + ".</p></div></body></html>",
            });
        // A blank hint is ignored, and the hint is trimmed before use.
        if (!string.IsNullOrWhiteSpace(loginHint)) interactive = interactive.WithLoginHint(loginHint.Trim());
        try
        {
            var result = await interactive.ExecuteAsync(ct);
            // HomeAccountId.Identifier is what SignOutAsync later looks the account up by.
            return (result.Account.HomeAccountId.Identifier, result.Account.Username);
        }
        catch (MsalClientException ex) when (ex.ErrorCode == MsalError.AuthenticationCanceledError)
        {
            throw new AppException("Microsoft sign-in was cancelled.", ex);
        }
        catch (MsalException ex)
        {
            throw new AppException("Microsoft sign-in didn't complete: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// A valid access token for the account, obtained silently (the cache refreshes it).
    /// </summary>
    /// <exception cref="MsalUiRequiredException">The account has to sign in again.</exception>
    /// <exception cref="AppException">The token couldn't be refreshed for another reason.</exception>
    /// <exception cref="OperationCanceledException">The caller's <paramref name="ct"/> was cancelled.</exception>
    public async Task<string> GetTokenAsync(MicrosoftAccount account, CancellationToken ct)
    {
        var app = await AppAsync(ClientIdFor(account.ClientId));
        // The cached account is looked up by the home ID SignInAsync returned, else matched by user
        // name, ignoring case. No match raises the same error as an expired sign-in, so callers
        // ask the user to sign in again.
        var user = (account.HomeAccountId is { Length: > 0 } id ? await app.GetAccountAsync(id) : null)
            ?? (await app.GetAccountsAsync()).FirstOrDefault(
            a => a.Username.Equals(account.UserName, StringComparison.OrdinalIgnoreCase))
            ?? throw new MsalUiRequiredException("no-account", "This Microsoft account needs to sign in again.");
        try
        {
            var result = await app.AcquireTokenSilent(Scopes, user).ExecuteAsync(ct);
            return result.AccessToken;
        }
        catch (Exception ex) when (ex is not MsalUiRequiredException and not OperationCanceledException)
        {
            // A service error code is appended to the message, for example "... [invalid_grant]".
            var errorCode = ex is MsalServiceException service ? service.ErrorCode : null;
            var detail = string.IsNullOrEmpty(errorCode)
                ? ex.Message
                : ex.Message + " [" + errorCode + "]";
            throw new AppException(
                "Could not refresh the Outlook silent token for " + account.UserName + ": " + detail,
                ex);
        }
    }

    /// <summary>Removes this account's cached tokens; local only, no call to Microsoft.</summary>
    public async Task SignOutAsync(MicrosoftAccount account)
    {
        // With no client ID or home ID there is nothing cached to remove, so this returns quietly.
        if (account.ClientId.Length == 0 || account.HomeAccountId is not { Length: > 0 } id) return;
        try
        {
            var app = await AppAsync(account.ClientId);
            var user = await app.GetAccountAsync(id); // keyed by the home tenant-account ID (oid.tenantId)
            if (user != null) await app.RemoveAsync(user);
        }
        catch (Exception ex) when (ex is MsalException or AppException)
        {
            Trace.WriteLine("Sign-out: " + ex.Message);
        }
    }

}
