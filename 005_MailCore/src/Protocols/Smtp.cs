/*
 * Opens SMTP connections from an account's outgoing settings for sending and for the settings
 * test. ConnectAsync is the shared entry point: it applies the certificate checks, chooses a port
 * and TLS mode, and signs in only when both the server and the credentials allow it. SendAsync and
 * TestAsync each use a fresh connection and end it with QUIT. The security mapping is also used by
 * the POP3 connection, and a host-suffix check reports whether the provider keeps its own copy of
 * sent mail.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using IxvaRen;

namespace Mail.Core.Protocols;

/// <summary>Sending over SMTP.</summary>
internal static class Smtp
{
    /// <summary>
    /// SslTls means TLS from the first byte, and StartTls means upgrading after the greeting. None,
    /// and any other value, connects in plain text.
    /// </summary>
    public static SecureSocketOptions Options(ConnectionSecurity security) => security switch
    {
        ConnectionSecurity.SslTls  => SecureSocketOptions.SslOnConnect,
        ConnectionSecurity.StartTls => SecureSocketOptions.StartTls,
        _                          => SecureSocketOptions.None,
    };

    /// <summary>
    /// The caller owns the returned client. It is returned only after connecting, and after signing
    /// in where that applies; any failure disposes it and rethrows.
    /// </summary>
    public static async Task<SmtpClient> ConnectAsync(AccountSettings account, Credentials credentials, CancellationToken ct)
    {
        var smtp = Tls.Checked(new SmtpClient { Timeout = 60_000 });
        try
        {
            var server = account.Outgoing;
            if (server.Host.Length == 0)
                throw new AppException("No outgoing (SMTP) server is set for this account.");

            // Port 0 means the default, so StartTls or None with port 0 connect to 587.
            int port = server.Port > 0 ? server.Port : DefaultPort(server.Security);
            await smtp.ConnectAsync(server.Host, port, Options(server.Security), ct);

            // Sign in only when the server offers authentication and there is something to sign in with.
            if (smtp.Capabilities.HasFlag(SmtpCapabilities.Authentication) && credentials.HasOutgoingSecret(account))
                await credentials.AuthenticateAsync(smtp, account, outgoing: true, ct);

            return smtp;
        }
        catch
        {
            smtp.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Errors reach the caller unwrapped; only TestAsync adds the "Outgoing server:" prefix.
    /// </summary>
    public static async Task SendAsync(AccountSettings account, Credentials credentials, MimeMessage message, CancellationToken ct)
    {
        // Each message uses its own connection, which is disposed even if sending fails.
        using var smtp = await ConnectAsync(account, credentials, ct);

        await smtp.SendAsync(message, ct);
        await smtp.DisconnectAsync(quit: true, ct);
    }

    /// <summary>Connect and authenticate, then leave. Used by the settings "test" button.</summary>
    public static async Task TestAsync(AccountSettings account, Credentials credentials, CancellationToken ct)
    {
        // AppException, such as a missing host, and cancellation pass through unwrapped; any other
        // failure is wrapped with a prefix.
        try
        {
            using var smtp = await ConnectAsync(account, credentials, ct);
            await smtp.DisconnectAsync(quit: true, ct);
        }
        catch (Exception e) when (e is not AppException and not OperationCanceledException)
        {
            throw new AppException("Outgoing server: " + MailErrors.Describe(e), e);
        }
    }

    /// <summary>
    /// 465 for SSL/TLS; 587 for StartTls and also for None.
    /// </summary>
    public static int DefaultPort(ConnectionSecurity security) => security == ConnectionSecurity.SslTls ? 465 : 587;

    /// <summary>Gmail, Exchange Online and Microsoft's other servers save every sent message themselves.</summary>
    public static bool ServerSavesSentCopy(AccountSettings account)
    {
        // The host is lowercased so the ordinal suffix check ignores case; for example,
        // "SMTP.Gmail.com" becomes "smtp.gmail.com" and matches.
        var host = account.Outgoing.Host.ToLowerInvariant();
        return host.EndsWith("gmail.com", StringComparison.Ordinal)
            || host.EndsWith("googlemail.com", StringComparison.Ordinal)
            || host.EndsWith("office365.com", StringComparison.Ordinal)
            || host.EndsWith("outlook.com", StringComparison.Ordinal);
    }
}
