using IxvaRen.Secrets;
using Mail.Core;
using Mail.Core.Protocols;
using MimeKit;
using Xunit;

namespace Mail.Core.Tests;

/// <summary>The local dovecot (IMAP 10143, POP3 10110) and SMTP (10025) from tests/servers/start.sh. Mail.Tests and Ews.Tests take this file too.</summary>
static class Servers
{
    static readonly string Root = Environment.GetEnvironmentVariable("IXVAREN_SERVERS") is { Length: > 0 } d ? d : "/tmp/ixvaren-servers";

    public static string Tag() => Guid.NewGuid().ToString("N");

    public static AccountSettings Account(AccountKind kind, string user) => new()
    {
        Kind = kind,
        FullName = user,
        EmailAddress = user + "@localhost",
        Incoming = { Host = "127.0.0.1", Port = kind == AccountKind.Pop3 ? 10110 : 10143, Security = ConnectionSecurity.None, UserName = user },
        Outgoing = { Host = "127.0.0.1", Port = 10025, Security = ConnectionSecurity.None },
    };

    /// <summary>The account the way the program makes it: through the factory, its password in the store.</summary>
    public static IMailAccount Open(AccountSettings settings, string? password = null)
    {
        var secrets = new MemorySecretStore();
        secrets.Set(SecretKeys.Incoming(settings.Id), password ?? settings.Incoming.UserName + "pw");
        var dir = Directory.CreateTempSubdirectory("mailcore-").FullName;
        return new MailAccountFactory(new AppDataStore(dir), secrets, new GraphAuth(dir, ""), new HttpClient()).Create(settings);
    }

    static int _seeded;

    /// <summary>Drops messages into the user's Maildir/new, as delivered mail.</summary>
    public static void Seed(string user, params MimeMessage[] messages)
    {
        var dir = Path.Combine(Root, "mail", user, "Maildir");
        foreach (var m in messages)
        {
            // Named so that they sort (and so number) in the order given.
            var name = $"{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}.M{DateTime.UtcNow.Ticks}_{Interlocked.Increment(ref _seeded):D6}.localhost";
            m.WriteTo(Path.Combine(dir, "tmp", name));
            File.Move(Path.Combine(dir, "tmp", name), Path.Combine(dir, "new", name));
        }
    }

    public static MimeMessage Message(string subject, string text = "Hello from the tests.", string? html = null, bool attachment = false)
    {
        var body = new BodyBuilder { TextBody = text, HtmlBody = html };
        if (attachment) body.Attachments.Add("notes.txt", "some notes"u8.ToArray(), new ContentType("text", "plain"));
        var m = new MimeMessage { Subject = subject, Body = body.ToMessageBody(), Date = DateTimeOffset.Now };
        m.From.Add(new MailboxAddress("Carol", "carol@example.org"));
        m.To.Add(new MailboxAddress("Bob", "bob@localhost"));
        m.MessageId = MimeKit.Utils.MimeUtils.GenerateMessageId("example.org");
        return m;
    }
}

/// <summary>Tests that share the server mailboxes run one after another (POP3 empties an inbox).</summary>
[CollectionDefinition("servers", DisableParallelization = true)]
public sealed class ServerCollection;
