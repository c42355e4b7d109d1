namespace IxvaRen.SignIn;

/// Describes an OAuth2 identity provider. A static provider (<c>Google(..)</c>, <c>Microsoft(..)</c>) supplies the
/// protocol; the app supplies the scopes it needs. The PKCE authorization-code flow is identical for every provider,
/// so a new provider is one data point.
public record OAuthProvider {
    /// Stable identifier; keys <see cref="OAuthService.BuiltInClient"/>.
    public required string Id { get; init; }
    /// <summary>
    /// Shown in user-facing messages, e.g. "Google sign-in was cancelled."
    /// </summary>
    public required string Name { get; init; }
    public required Uri AuthorizationEndpoint { get; init; }
    public required Uri TokenEndpoint { get; init; }
    /// Space-separated scopes the app needs.
    public required string Scope { get; init; }
    /// Loopback host the redirect URI names.
    public string RedirectHost { get; init; } = "127.0.0.1";
    /// Extra authorization-request parameters, for example to obtain a refresh token.
    public IReadOnlyDictionary<string, string> ExtraParameters { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// openid and email are appended so the token response carries an ID token with an email claim;
    /// access_type=offline with prompt=consent asks Google for a refresh token on each sign-in.
    /// </summary>
    public static OAuthProvider Google(string scope) => new()
    {
        Id = "google", Name = "Google",
        AuthorizationEndpoint = new Uri("https://accounts.google.com/o/oauth2/v2/auth"),
        TokenEndpoint = new Uri("https://oauth2.googleapis.com/token"),
        Scope = scope + " openid email",
        ExtraParameters = new Dictionary<string, string> { ["access_type"] = "offline", ["prompt"] = "consent" },
    };

    public static OAuthProvider Microsoft(string scope) => new()
    {
        Id = "microsoft", Name = "Microsoft",
        AuthorizationEndpoint = new Uri("https://login.microsoftonline.com/common/oauth2/v2.0/authorize"),
        TokenEndpoint = new Uri("https://login.microsoftonline.com/common/oauth2/v2.0/token"),
        Scope = scope + " offline_access openid email",
        RedirectHost = "localhost",
        ExtraParameters = new Dictionary<string, string> { ["prompt"] = "select_account" },
    };
}

/// An OAuth application's credentials. A null secret is omitted from the token requests.
public sealed record OAuthClient(string ClientId, string? ClientSecret = null);
