using System.Diagnostics.CodeAnalysis;
using IxvaRen;
using IxvaRen.SignIn;

namespace Mail.Core;

/// <summary>
/// An organisation that lets this app act for its users' mailboxes over IMAP, POP and SMTP.
/// Its identity comes from IxvaRen.Core (<see cref="OAuthProvider"/>); what's here is what's
/// distinctive about driving a mail host: the address domains it covers and which servers to use.
/// </summary>
public sealed record MailOAuthProvider : OAuthProvider
{
    /// <summary>The address domains this provider's mailboxes use.</summary>
    public IReadOnlyList<string> Domains { get; }

    /// <summary>
    /// Servers the provider's mailboxes use when signing in by OAuth: IMAP, POP and SMTP in turn.
    /// </summary>
    public ServerSettings Imap { get; }
    public ServerSettings Pop3 { get; }
    public ServerSettings Smtp { get; }

    // ---- The built-in identity set ------------------------------------------------------
    // Gmail over IMAP, POP and SMTP; Outlook.com / Hotmail / Live over IMAP, POP and
    // submission.

    /// <summary>"Sign in with Google." IMAP, POP and SMTP.</summary>
    public static readonly MailOAuthProvider Google = new(
        OAuthProvider.Google("https://mail.google.com/"),
        ["gmail.com", "googlemail.com"],
        new() { Host = "imap.gmail.com", Port = 993, Security = ConnectionSecurity.SslTls },
        new() { Host = "pop.gmail.com", Port = 995, Security = ConnectionSecurity.SslTls },
        new() { Host = "smtp.gmail.com", Port = 465, Security = ConnectionSecurity.SslTls });

    /// <summary>"Sign in with Microsoft" (Outlook.com, Hotmail, Live and MSN).</summary>
    public static readonly MailOAuthProvider Microsoft = new(
        OAuthProvider.Microsoft(
            "https://outlook.office.com/IMAP.AccessAsUser.All "          +
            "https://outlook.office.com/POP.AccessAsUser.All "           +
            "https://outlook.office.com/SMTP.Send"),
        ["outlook.com", "hotmail.com", "live.com", "msn.com", "outlook.co.uk", "hotmail.co.uk"],
        new() { Host = "outlook.office365.com", Port = 993, Security = ConnectionSecurity.SslTls },
        new() { Host = "outlook.office365.com", Port = 995, Security = ConnectionSecurity.SslTls },
        new() { Host = "smtp.office365.com", Port = 587, Security = ConnectionSecurity.StartTls });

    /// <summary>Every built-in provider.</summary>
    public static readonly IReadOnlyList<MailOAuthProvider> All = [Google, Microsoft];

    /// <summary>
    /// Case-insensitive match on the provider id; null, or an id no built-in provider has, gives
    /// null.
    /// </summary>
    public static MailOAuthProvider? ById(string? id) =>
        All.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Finds the built-in provider whose domains include the address's domain, ignoring case, or
    /// null if none does.
    /// </summary>
    public static MailOAuthProvider? ForAddress(string address)
    {
        var domain = AutoConfig.Domain(address);
        return All.FirstOrDefault(p => p.Domains.Contains(domain, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The constructor sets every member itself, so callers needn't use an object initializer for
    /// required members.
    /// </summary>
    [SetsRequiredMembers]
    private MailOAuthProvider(
        OAuthProvider signIn,
        IReadOnlyList<string> domains,
        ServerSettings imap,
        ServerSettings pop3,
        ServerSettings smtp) : base(signIn)
    {
        Domains = domains;
        Imap = imap;
        Pop3 = pop3;
        Smtp = smtp;
    }
}
