namespace Contacts.Core.Accounts;

/// <summary>
/// OAuth 2.0 bearer. The token comes from elsewhere: a function that
/// resolves to a current access token. <see cref="Reject"/> is the server
/// refusing the token — the cached one is forgotten so the next request
/// fetches a fresh one.
/// </summary>
public sealed class BearerAuthorization : IHttpAuthorization
{
    private readonly Func<CancellationToken, Task<string>> _token;
    private readonly Action _forget;

    public BearerAuthorization(Func<CancellationToken, Task<string>> token, Action forget, string rejectedMessage)
    {
        _token = token;
        _forget = forget;
        RejectedMessage = rejectedMessage;
    }

    /// <summary>
    /// The token is fetched on every request; caching, if any, lives in the supplied function.
    /// </summary>
    public async ValueTask<string> HeaderAsync(CancellationToken ct) => "Bearer " + await _token(ct);

    public bool Reject()
    {
        // Forgetting first makes the next HeaderAsync call fetch a new token; returning true lets
        // the client retry exactly once.
        _forget();
        return true;
    }

    public string? RejectedMessage { get; }
}
