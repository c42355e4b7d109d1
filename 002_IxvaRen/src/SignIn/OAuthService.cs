using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace IxvaRen.SignIn;

/// Runs OAuth2 identity exchanges for any <see cref="OAuthProvider"/>: the PKCE authorization-code flow against a
/// one-shot loopback listener, plus token refresh with single-flight so one expired token is refreshed once even when
/// many calls ask at once. A library, not an app: it reads the <see cref="AppIdentity"/> for user-facing wording and
/// the built-in clients for the provider it is handed.
public sealed class OAuthService(
    HttpClient http,
    Func<Uri, Task> openBrowser,
    IReadOnlyDictionary<string, OAuthClient> builtInClients,
    AppIdentity app) {
    /// How long a sign-in waits on the user before giving up.
    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

    /// A provider's token endpoint answered with an error the caller may be able to handle by asking again.
    private sealed class OAuthTokenException(string error, string message) : Exception(message) {
        public string Error { get; } = error;
    }

    /// The app's built-in client for the provider, or null when it has none.
    public OAuthClient? BuiltInClient(OAuthProvider provider) => builtInClients.GetValueOrDefault(provider.Id);

    /// Runs the PKCE authorization-code flow against a per-attempt loopback redirect. The caller has resolved which
    /// client to use; nothing here can tell an app's built-in client from the user's own.
    public async Task<OAuthSignIn> SignInAsync(OAuthProvider provider, OAuthClient client, string? loginHint, CancellationToken ct) {
        // PKCE (RFC 7636): verifier is 32 bytes of entropy, challenge its SHA-256. Base64Url is RFC 7636 Appendix A.
        string verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        // The verifier string, not its raw bytes, is what gets hashed; the token request later
        // sends this same string as code_verifier.
        string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // State ties the callback to this attempt; a redirect carrying any other value is rejected
        // below.
        string state = Base64Url(RandomNumberGenerator.GetBytes(16));

        using LoopbackListener listener = LoopbackListener.Start();
        // The redirect is rebuilt verbatim for the token request, because the code exchange needs
        // the same redirect_uri the authorization used.
        string redirect = $"http://{provider.RedirectHost}:{listener.Port}/";

        Dictionary<string, string> parameters = new() {
            ["client_id"] = client.ClientId,
            ["redirect_uri"] = redirect,
            ["response_type"] = "code",
            ["scope"] = provider.Scope,
            ["state"] = state,
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256",
        };
        // Surrounding whitespace is trimmed so a pasted address still pre-fills the account
        // picker.
        if (!string.IsNullOrWhiteSpace(loginHint)) parameters["login_hint"] = loginHint.Trim();
        // Provider parameters go in last, so they override any standard key of the same name.
        foreach ((string key, string value) in provider.ExtraParameters) parameters[key] = value;
        Uri authorizeUrl = new(
            Endpoint(provider, provider.AuthorizationEndpoint) + "?" + string.Join("&",
                parameters.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value))));
        await openBrowser(authorizeUrl);

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout is linked to the caller's token, so either one cancels the wait.
        timeout.CancelAfter(SignInTimeout);
        IReadOnlyDictionary<string, string> received;
        try {
            // The page is chosen from the same checks applied below, so the browser tab and the
            // thrown error agree.
            received = await listener.WaitForCallbackAsync(p => p.ContainsKey("error")
                ? Page("Sign-in didn't complete", $"You can close this tab and try again in {app.Name}.")
                : p.GetValueOrDefault("state") != state
                    ? Page("Sign-in didn't complete", $"This sign-in wasn't started by {app.Name}. Close this tab and try again.")
                    : Page("You're signed in", $"You can close this tab and return to {app.Name}."), timeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) {
            // Only the timeout lands here; a caller's own cancellation propagates as
            // OperationCanceledException unchanged.
            throw new AppException($"Signing in with {provider.Name} took too long. Try again.");
        }

        // Errors are checked before state, so a provider refusal reports its own reason even when
        // state is absent.
        if (received.TryGetValue("error", out string? error))
            throw new AppException(error == "access_denied"
                ? $"{provider.Name} sign-in was cancelled."
                : $"{provider.Name} refused the sign-in: {received.GetValueOrDefault("error_description") ?? error}");
        // A state mismatch fails even when a code is present; that code is never exchanged.
        if (received.GetValueOrDefault("state") != state || !received.TryGetValue("code", out string? code))
            throw new AppException($"The {provider.Name} sign-in couldn't be verified. Try again.");

        Dictionary<string, string> form = new() {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = redirect,
            ["client_id"] = client.ClientId,
            ["code_verifier"] = verifier,
        };
        // An empty secret is omitted as well as a null one.
        if (!string.IsNullOrEmpty(client.ClientSecret)) form["client_secret"] = client.ClientSecret;

        JsonNode response = await PostTokenAsync(provider, form, ct);
        // A sign-in with no refresh token fails outright, since the account could not be renewed
        // later.
        string refresh = response["refresh_token"]?.GetValue<string>()
            ?? throw new AppException($"{provider.Name} didn't allow {app.Name} to stay signed in (no refresh token). Try again.");
        string access = response["access_token"]?.GetValue<string>()
            ?? throw new AppException($"{provider.Name} didn't return an access token.");
        // Without expires_in the token is taken to last an hour; for example "expires_in": 3599
        // gives now plus 59 min 59 s.
        DateTimeOffset expiry = DateTimeOffset.UtcNow.AddSeconds(response["expires_in"]?.GetValue<double>() ?? 3600);
        return new OAuthSignIn(refresh, access, expiry, EmailFromIdToken(response["id_token"]?.GetValue<string>()));
    }

    /// Seeds the cache with a token a sign-in just obtained, sparing the first call a refresh round-trip.
    public void Remember(Guid accountId, OAuthSignIn signIn) => _tokens[accountId] = (signIn.AccessToken, signIn.ExpiresAt);

    /// Drops the cached token for the account, for a removal or a revoked sign-in.
    public void Forget(Guid accountId) => _tokens.TryRemove(accountId, out _);

    // Cached access tokens per account, with their expiry. A token is refreshed shortly before it actually expires.
    private readonly ConcurrentDictionary<Guid, (string Token, DateTimeOffset ExpiresAt)> _tokens = new();
    private readonly SemaphoreSlim _refresh = new(1, 1);

    /// Returns a valid access token for the account, refreshing it when needed. Concurrent callers for the same
    /// stale token share one refresh rather than each posting their own.
    public async Task<string> GetAccessTokenAsync(OAuthProvider provider, OAuthAccount account, CancellationToken ct) {
        // Tokens within two minutes of expiry count as stale, so a request never starts with a
        // token about to lapse.
        if (_tokens.TryGetValue(account.Id, out (string Token, DateTimeOffset ExpiresAt) cached)
            && cached.ExpiresAt - DateTimeOffset.UtcNow > TimeSpan.FromMinutes(2))
            return cached.Token;

        // One semaphore serves every account, so refreshes for different accounts also wait on
        // each other.
        await _refresh.WaitAsync(ct);
        try {
            // Another caller may have refreshed while this one waited.
            if (_tokens.TryGetValue(account.Id, out cached) && cached.ExpiresAt - DateTimeOffset.UtcNow > TimeSpan.FromMinutes(2))
                return cached.Token;

            Dictionary<string, string> form = new() {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = account.RefreshToken,
                ["client_id"] = account.Client.ClientId,
            };
            // Unlike sign-in, an empty secret is sent here; only null is omitted.
            if (account.Client.ClientSecret is not null) form["client_secret"] = account.Client.ClientSecret;

            JsonNode response;
            try {
                response = await PostTokenAsync(provider, form, ct);
            }
            catch (OAuthTokenException ex) when (ex.Error is "invalid_grant" or "unauthorized_client" or "invalid_client") {
                // These codes mean the saved refresh token or client no longer works; the cached
                // entry is dropped so the next call also refreshes and fails rather than serving a
                // token.
                _tokens.TryRemove(account.Id, out _);
                throw new AppException(SignInAgain(provider.Name)) { IsAuthentication = true };
            }

            string access = response["access_token"]?.GetValue<string>()
                ?? throw new AppException($"{provider.Name} didn't return an access token.");
            DateTimeOffset expiry = DateTimeOffset.UtcNow.AddSeconds(response["expires_in"]?.GetValue<double>() ?? 3600);
            // The cache is updated before the rotated refresh token is saved, so a throwing
            // SaveRefreshToken still leaves a usable access token cached.
            _tokens[account.Id] = (access, expiry);

            // Providers may rotate the refresh token; persist the replacement when they do.
            string? rotated = response["refresh_token"]?.GetValue<string>();
            // The callback fires only for a token that differs; a provider echoing the same token
            // causes no write.
            if (rotated is not null && !string.Equals(rotated, account.RefreshToken, StringComparison.Ordinal))
                account.SaveRefreshToken?.Invoke(rotated);

            return access;
        }
        finally { _refresh.Release(); }
    }

    private string SignInAgain(string provider) => $"Your {provider} sign-in has expired or was revoked. {app.SignInAgainHint}";

    /// A development launch reaches the provider's endpoints, under their own paths, at the GoogleSignInUrl or
    /// MicrosoftSignInUrl setting (the stand-in in stubs/SignInServer); otherwise each endpoint is used as given.
    private Uri Endpoint(OAuthProvider provider, Uri endpoint) =>
        AppMode.Setting(app, typeof(OAuthService).Assembly, provider.Name + "SignInUrl") is { } local ? new Uri(new Uri(local), endpoint.AbsolutePath) : endpoint;

    /// POSTs to the provider's token endpoint and returns the JSON body, or throws carrying the provider's error code.
    private async Task<JsonNode> PostTokenAsync(OAuthProvider provider, Dictionary<string, string> form, CancellationToken ct) {
        using HttpResponseMessage response = await http.PostAsync(Endpoint(provider, provider.TokenEndpoint), new FormUrlEncodedContent(form), ct);
        string body = await response.Content.ReadAsStringAsync(ct);
        JsonNode? json = null;
        // A body that isn't JSON is treated like an error response and reported by its HTTP
        // status.
        try { json = JsonNode.Parse(body); } catch (System.Text.Json.JsonException) { }
        if (!response.IsSuccessStatusCode || json is null) {
            // Without a JSON error code the status stands in, e.g. a 502 gives "http_502", which
            // none of the re-sign-in codes match.
            string error = json?["error"]?.GetValue<string>() ?? $"http_{(int)response.StatusCode}";
            string description = json?["error_description"]?.GetValue<string>()
                ?? response.ReasonPhrase ?? error;
            throw new OAuthTokenException(error, $"{provider.Name} sign-in failed: {description}");
        }
        return json;
    }

    /// Reads the email claim from an OIDC ID token. The token came back over TLS straight from the provider in answer to
    /// our request, so the signature is not verified; the claim is display metadata, never an authorization decision.
    internal static string? EmailFromIdToken(string? idToken) {
        string[]? parts = idToken?.Split('.');
        if (parts is not { Length: >= 2 }) return null;
        try {
            // ID token segments are base64url; this maps them back to standard base64 for Convert.
            string payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Padding restores a length divisible by 4: a 22-character segment gets 2 '=' signs, a
            // 24-character one gets none.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            JsonNode? claims = JsonNode.Parse(Convert.FromBase64String(payload));
            // preferred_username is the fallback when a token carries no email claim.
            return claims?["email"]?.GetValue<string>() ?? claims?["preferred_username"]?.GetValue<string>();
        } catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException or InvalidOperationException) {
            return null;
        }
    }

    /// RFC 7636 Appendix A: base64url without padding.
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// Minimal static page shown in the browser tab the provider redirects to.
    private string Page(string title, string text) =>
        "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(app.Name) + "</title></head>"
        + "<body style=\"font-family:-apple-system,'Segoe UI',system-ui,sans-serif;background:#F0F0F0;margin:0;padding:64px 24px\">"
        + "<div style=\"max-width:440px;margin:auto;background:#fff;border:1px solid #E0E0E0;border-radius:8px;padding:28px 32px\">"
        + "<h2 style=\"margin:0 0 8px;color:#0B4F72;font-weight:600\">" + WebUtility.HtmlEncode(title) + "</h2>"
        + "<p style=\"margin:0;color:#424242\">" + WebUtility.HtmlEncode(text) + "</p></div></body></html>";
}
