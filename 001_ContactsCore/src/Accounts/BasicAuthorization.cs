using System.Text;

namespace Contacts.Core.Accounts;

/// <summary>
/// HTTP Basic — any server that speaks RFC 6352 with a user name and
/// password. The header is fixed at construction; there is nothing to mint.
/// </summary>
public sealed class BasicAuthorization : IHttpAuthorization
{
    private readonly string _header;

    /// <summary>
    /// Built once from UTF-8 bytes of "user:password"; a colon inside the user name would split it
    /// at the wrong place on the server.
    /// </summary>
    public BasicAuthorization(string userName, string password) =>
        _header = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));

    public ValueTask<string> HeaderAsync(CancellationToken ct) => ValueTask.FromResult(_header);

    // A rejected Basic password won't get better by asking again — no retry.
    public bool Reject() => false;

    /// <summary>
    /// Null keeps the client from retrying on 401; the response is handed back instead.
    /// </summary>
    public string? RejectedMessage => null;
}
