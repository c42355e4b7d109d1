using IxvaRen;
using IxvaRen.Updates;

namespace Mail.Core;

/// <summary>The app's brand — shared so the headers, the footer and the <c>help</c> text all agree.</summary>
public static class MailApp
{
    /// <summary>Where the app looks for updates.</summary>
    public static readonly UpdateProduct Updates = new("Cheaha Mail", "Mail", "www.obtara.net/#mail");

    /// <summary>Who the app is, for where it keeps things on disk.</summary>
    public static readonly AppIdentity Identity = new("Mail", "com.obtara.mail")
    {
        SignInAgainHint = "Open Settings → Accounts, choose Edit and sign in again.",
    };
}
