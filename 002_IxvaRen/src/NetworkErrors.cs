using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Xml;

namespace IxvaRen;

/// <summary>
/// Turns a failure out of the HTTP stack — or out of reading what it returned —
/// into a sentence an owner can act on.
/// </summary>
public static class NetworkErrors
{
    /// <summary>
    /// Names a timeout, a secure connection that couldn't be made, a host that
    /// couldn't be reached, or a reply that couldn't be read. Anything else keeps
    /// its own message; an <see cref="AppException"/> is already an owner's
    /// sentence and passes through untouched.
    /// </summary>
    /// <param name="unreadableHint">
    /// The sentence after "couldn't read", saying what the owner can change.
    /// </param>
    public static AppException Describe(Exception ex, string host, AppIdentity app, string unreadableHint = "Check the server address.") => ex switch
    {
        AppException exception => exception,
        TaskCanceledException or TimeoutException =>
            new AppException($"{host} took too long to answer. Try again later.", ex),
        HttpRequestException { InnerException: AuthenticationException } =>
            new AppException($"{app.Name} couldn't make a secure connection to {host}. Check the server address.", ex),
        HttpRequestException { InnerException: SocketException } or HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } =>
            new AppException($"{app.Name} couldn't reach {host}. Check the server address and your internet connection.", ex),
        HttpRequestException =>
            new AppException($"{app.Name} couldn't connect to {host}: {ex.Message}", ex),
        XmlException =>
            new AppException($"{host} sent a reply {app.Name} couldn't read. {unreadableHint}", ex),
        _ => new AppException(ex.Message, ex),
    };
}
