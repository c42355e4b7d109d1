/*
 * Holds the saved settings of one mail account and works out from them the names it signs in with
 * and shows. ServerSettings describes one server and AccountSettings owns an incoming and an
 * outgoing one. Empty user names and descriptions fall back to the email address. Clone gives an
 * editable copy whose server objects are separate from the original's.
 */
using System.Text.Json.Serialization;

namespace Mail.Core;

/// <summary>One mailbox end (POP3/IMAP/SMTP server).</summary>
public sealed class ServerSettings
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }
    public ConnectionSecurity Security { get; set; }
    public string UserName { get; set; } = string.Empty;

    /// <summary>
    /// Every member is a value type or a string, so a shallow copy is already independent of the
    /// source.
    /// </summary>
    public ServerSettings Clone() => (ServerSettings)MemberwiseClone();
}

public sealed class AccountSettings
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public AccountKind Kind { get; set; }

    public string Description { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string EmailAddress { get; set; } = string.Empty;

    public string EwsUrl { get; set; } = string.Empty;

    public ServerSettings Incoming { get; set; } = new();
    public ServerSettings Outgoing { get; set; } = new();
    public bool OutgoingUsesIncomingCredentials { get; set; } = true;

    public string GraphClientId { get; set; } = string.Empty;

    public AuthMethod Auth { get; set; }
    public string GraphAccountId { get; set; } = string.Empty;
    public string OAuthProvider { get; set; } = string.Empty;
    public string OAuthClientId { get; set; } = string.Empty;

    public bool Pop3LeaveOnServer { get; set; } = true;

    /// <summary>Kind chooses the service, Auth the credential: an Exchange account may sign in with a password unless it runs through Entra ID.</summary>
    [JsonIgnore] public bool UsesPassword => Kind == AccountKind.ExchangeServer || (Kind != AccountKind.ExchangeOnline && Auth == AuthMethod.Password);

    [JsonIgnore] public string DisplayName => Description.Length > 0 ? Description : EmailAddress;

    /// <summary>Who we log in as on the incoming (POP3/IMAP) server.</summary>
    public string IncomingUserName => Incoming.UserName.Length > 0 ? Incoming.UserName : EmailAddress;

    /// <summary>
    /// The outgoing server uses the incoming login when the flag is set or its own user name is
    /// empty; with the flag off and Outgoing.UserName "smtpuser", the result is "smtpuser".
    /// </summary>
    public string OutgoingUserName => OutgoingUsesIncomingCredentials || Outgoing.UserName.Length == 0 ? IncomingUserName : Outgoing.UserName;

    public string Signature { get; set; } = string.Empty;

    /// <summary>A deep enough copy for editing.</summary>
    public AccountSettings Clone()
    {
        // MemberwiseClone shares both ServerSettings objects with the original, so they are
        // replaced by copies; otherwise editing the copy's servers would change the live account.
        var copy = (AccountSettings)MemberwiseClone();
        copy.Incoming = Incoming.Clone();
        copy.Outgoing = Outgoing.Clone();
        return copy;
    }
}
