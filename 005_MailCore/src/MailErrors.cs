using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using IxvaRen;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;

namespace Mail.Core;

/// <summary>
/// Turns mailbox exceptions into the messages the panel shows.
/// </summary>
/// <remarks>
/// MailKit's exceptions carry precise server wording ("LOGIN failed", the raw
/// reply line) that is the right thing to log and the wrong thing to tell
/// someone: most of the time the answer is "use your app password".
/// </remarks>
public static class MailErrors
{
    public static string Describe(Exception ex) => ex switch
    {
        AppException app => app.Message,
        OperationCanceledException => "Cancelled.",
        AuthenticationException => "The server didn't accept the user name or password. Some providers (Gmail, iCloud, Yahoo) need an app-specific password.",
        SslHandshakeException => "A secure connection couldn't be made: check the port and security settings, or the server's certificate isn't trusted.",
        SocketException socket => $"Couldn't reach the server ({socket.SocketErrorCode}). Check the server name and your connection.",
        ServiceNotConnectedException or ServiceNotAuthenticatedException => "The connection to the server was lost. Try again.",
        // Raw framing and stream errors (a dropped connection, a half-written
        // response) carry the server's own wording; the panel shows this instead.
        ProtocolException or IOException => "The connection to the server was interrupted. Try again.",
        // A server refusal (no such folder, message too large) carries the
        // server's own reason for refusing.
        CommandException command => "The server refused: " + command.Message,
        HttpRequestException http => "Couldn't reach the server: " + http.Message,
        _ => ex.Message
    };
}
