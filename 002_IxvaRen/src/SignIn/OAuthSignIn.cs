namespace IxvaRen.SignIn;

/// The result of a successful sign-in. <see cref="ExpiresAt"/> is in UTC.
public sealed record OAuthSignIn(string? RefreshToken, string AccessToken, DateTimeOffset ExpiresAt, string? Email);

/// Everything <see cref="OAuthService"/> needs to act for one saved account. <see cref="Id"/> keys its in-memory
/// access-token cache. <see cref="SaveRefreshToken"/> is invoked when the provider issues a replacement refresh token.
public sealed record OAuthAccount(Guid Id, OAuthClient Client, string RefreshToken, Action<string>? SaveRefreshToken = null);
