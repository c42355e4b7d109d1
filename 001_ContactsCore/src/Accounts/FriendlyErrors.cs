using System.Linq;
using System.Net;
using IxvaRen;

namespace Contacts.Core.Accounts;

/// <summary>
/// Turns what a sync or save died of into the one sentence a person can act on.
/// </summary>
public static class FriendlyErrors
{
    /// <summary>Reads one exception for its host; <see cref="NetworkErrors.Describe"/> with Contacts' identity.</summary>
    public static AppException From(Exception ex, string host) =>
        NetworkErrors.Describe(ex, host, ContactsApp.Identity, "Check the server address.");

    /// <summary>Reads what a server said in answer to one request.</summary>
    public static AppException ForStatus(HttpStatusCode status, string host, string what) => status switch
    {
        HttpStatusCode.Unauthorized when IsGoogle(host) => new AppException(
            "Google didn't accept the password: its contacts need a Google sign-in. Add the account as Google instead of CardDAV.") { IsAuthentication = true },
        HttpStatusCode.Unauthorized => new AppException(
            host + " didn't accept the user name or password. Many providers (iCloud, Fastmail, Yahoo) need an app-specific password rather than your usual one.") { IsAuthentication = true },
        HttpStatusCode.Forbidden => new AppException(host + " doesn't allow this account to " + what + "."),
        HttpStatusCode.NotFound => new AppException(
            host + " couldn't find what Contacts asked for (" + what + "). Check the server address.") { IsNotFound = true },
        HttpStatusCode.PreconditionFailed => new AppException(
            "This contact was changed on another device. Contacts has refreshed it; make your change again.") { IsConflict = true },
        HttpStatusCode.MethodNotAllowed or HttpStatusCode.UnsupportedMediaType or HttpStatusCode.NotImplemented =>
            new AppException(host + " doesn't let Contacts " + what + "."),
        HttpStatusCode.InsufficientStorage => new AppException("Your account on " + host + " is out of storage."),
        HttpStatusCode.RequestEntityTooLarge => new AppException(
            host + " says this contact is too large. Try a smaller picture."),
        _ => new AppException($"{host} couldn't {what} ({(int)status} {status}).")
    };

    /// <summary>Whether a host is one of Google's.</summary>
    internal static bool IsGoogle(string host) => new[] { "google.com", "googleapis.com", "googleusercontent.com" }
        .Any(d => host.Equals(d, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase));
}
