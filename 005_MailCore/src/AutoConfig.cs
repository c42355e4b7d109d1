/*
 * Resolves IMAP, POP3 and SMTP server settings for a mail address, starting from its lowercased
 * domain. Offline answers from a case-insensitive table built once when the class is first used,
 * and otherwise guesses imap., pop. and smtp. hosts under the domain. FindAsync uses the same
 * table, then asks ISPDB for any other domain and parses the XML through ParseIspdb and Read. It
 * falls back to Offline on network errors, timeouts, bad XML, or a reply with no usable incoming
 * server. Each result's Source is "known", "ispdb" or "guess".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace Mail.Core;

/// <summary>Finds the right server settings for a mail address, offline first.</summary>
/// <remarks>
/// Well-known domains are answered from a table, so they never wait on the
/// network. Thunderbird's ISPDB is asked second, for whatever remains; anything
/// still unknown is guessed from the domain.
/// </remarks>
public static class AutoConfig
{
    const string AppPassword = "This provider needs an app-specific password, created in your account's security settings.";

    /// <summary>
    /// Built once and only read afterwards, so every caller shares the same entries.
    /// </summary>
    static readonly Dictionary<string, ServerConfig> Known = BuildKnown();

    static ServerSettings S(string host, int port, ConnectionSecurity security)
        => new() { Host = host, Port = port, Security = security };

    static Dictionary<string, ServerConfig> BuildKnown()
    {
        var map = new Dictionary<string, ServerConfig>(StringComparer.OrdinalIgnoreCase);

        // The table of well-known mail domains.

        void Put(ServerConfig config, params string[] domains)
        {
            // Each domain gets its own copy stamped with Source "known". A later Put for the same
            // domain overwrites the earlier entry.
            foreach (var domain in domains) map[domain] = config with { Source = "known" };
        }

        Put(new ServerConfig
        {
            Recommended = AccountKind.Imap,
            Imap = S("imap.gmail.com", 993, ConnectionSecurity.SslTls),
            Pop3 = S("pop.gmail.com", 995, ConnectionSecurity.SslTls),
            Smtp = S("smtp.gmail.com", 465, ConnectionSecurity.SslTls),
            Note = AppPassword
        }, "gmail.com", "googlemail.com");

        // This entry sets no Imap, Pop3 or Smtp, so those stay at their defaults and only
        // Recommended and Note carry meaning.
        Put(new ServerConfig
        {
            Recommended = AccountKind.ExchangeOnline,
            Note = "Outlook.com and Microsoft 365 accounts sign in with Microsoft: choose Exchange Online."
        }, "outlook.com", "hotmail.com", "live.com", "msn.com", "outlook.co.uk", "hotmail.co.uk");

        Put(new ServerConfig
        {
            Recommended = AccountKind.Imap,
            Imap = S("imap.mail.me.com", 993, ConnectionSecurity.SslTls),
            Smtp = S("smtp.mail.me.com", 587, ConnectionSecurity.StartTls),
            Note = AppPassword
        }, "icloud.com", "me.com", "mac.com");

        Put(new ServerConfig
        {
            Recommended = AccountKind.Imap,
            Imap = S("imap.mail.yahoo.com", 993, ConnectionSecurity.SslTls),
            Pop3 = S("pop.mail.yahoo.com", 995, ConnectionSecurity.SslTls),
            Smtp = S("smtp.mail.yahoo.com", 465, ConnectionSecurity.SslTls),
            Note = AppPassword
        }, "yahoo.com", "ymail.com", "rocketmail.com");

        Put(new ServerConfig
        {
            Recommended = AccountKind.Imap,
            Imap = S("imap.aol.com", 993, ConnectionSecurity.SslTls),
            Pop3 = S("pop.aol.com", 995, ConnectionSecurity.SslTls),
            Smtp = S("smtp.aol.com", 465, ConnectionSecurity.SslTls),
            Note = AppPassword
        }, "aol.com");

        Put(new ServerConfig
        {
            Recommended = AccountKind.Imap,
            Imap = S("imap.fastmail.com", 993, ConnectionSecurity.SslTls),
            Pop3 = S("pop.fastmail.com", 995, ConnectionSecurity.SslTls),
            Smtp = S("smtp.fastmail.com", 465, ConnectionSecurity.SslTls),
            Note = AppPassword
        }, "fastmail.com", "fastmail.fm");

        // Proton has no IMAP of its own: its bridge runs on this computer.
        Put(new ServerConfig
        {
            Recommended = AccountKind.Imap,
            Imap = S("127.0.0.1", 1143, ConnectionSecurity.StartTls),
            Smtp = S("127.0.0.1", 1025, ConnectionSecurity.StartTls),
            Note = "Proton Mail works through Proton Mail Bridge: use the password Bridge shows (and trust its certificate)."
        }, "proton.me", "protonmail.com", "pm.me");

        Put(new ServerConfig
        {
            Recommended = AccountKind.Imap,
            Imap = S("imap.zoho.com", 993, ConnectionSecurity.SslTls),
            Pop3 = S("pop.zoho.com", 995, ConnectionSecurity.SslTls),
            Smtp = S("smtp.zoho.com", 465, ConnectionSecurity.SslTls)
        }, "zoho.com", "zohomail.com");

        return map;
    }

    /// <summary>The domain part of an address, lowercased.</summary>
    public static string Domain(string address)
    {
        var at = address.LastIndexOf('@');
        return at < 0 ? string.Empty : address[(at + 1)..].Trim().ToLowerInvariant();
    }

    /// <summary>What the table says, or a guess when it doesn't. Never asks the network.</summary>
    public static ServerConfig Offline(string address)
    {
        var domain = Domain(address);
        // Without a domain, a default ServerConfig is returned with no servers filled in.
        if (domain.Length == 0) return new ServerConfig();
        if (Known.TryGetValue(domain, out var known)) return known;

        return new ServerConfig
        {
            Recommended = AccountKind.Imap,
            Imap = S("imap." + domain, 993, ConnectionSecurity.SslTls),
            Pop3 = S("pop." + domain, 995, ConnectionSecurity.SslTls),
            Smtp = S("smtp." + domain, 587, ConnectionSecurity.StartTls),
            Source = "guess"
        };
    }

    /// <summary>What the table says, then Thunderbird's database, then a guess.</summary>
    public static async Task<ServerConfig> FindAsync(string address, HttpClient http, System.Threading.CancellationToken ct)
    {
        var domain = Domain(address);
        // Table domains and addresses without a domain never reach the network.
        if (domain.Length == 0 || Known.ContainsKey(domain)) return Offline(address);

        // Thunderbird's ISPDB is asked by domain only; the placeholders in its
        // XML are filled in from the address here.
        var url = "https://autoconfig.thunderbird.net/v1.1/" + Uri.EscapeDataString(domain);

        try
        {
            // The linked source cancels the request when either the caller's token fires or eight
            // seconds pass.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(8));

            var xml = await http.GetStringAsync(url, cts.Token);
            // If the XML has no emailProvider or no encrypted incoming server, the result is the
            // same as Offline.
            return ParseIspdb(xml, address) ?? Offline(address);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or XmlException)
        {
            // A timeout from the linked source falls through to the guess, but a cancel from the
            // caller's own token is rethrown as OperationCanceledException. XmlException from
            // ParseIspdb is caught here too, because parsing runs inside this try.
            ct.ThrowIfCancellationRequested();
            return Offline(address);
        }
    }

    /// <summary>Reads an ISPDB response.</summary>
    /// <remarks>Takes the XML rather than the HTTP call so it can be tested without the network.</remarks>
    internal static ServerConfig? ParseIspdb(string xml, string address)
    {
#pragma warning disable MA0130 // a small response from a known service
        // Only the root's emailProvider child is read; without it the method returns null.
        var provider = XDocument.Parse(xml).Root?.Element("emailProvider");
#pragma warning restore MA0130
        if (provider is null) return null;

        var imap = Read(Pick("incomingServer", "imap"), address);
        var pop = Read(Pick("incomingServer", "pop3"), address);
        var smtp = Read(Pick("outgoingServer", "smtp"), address);
        // At least one incoming server is required. A reply with only SMTP returns null, and SMTP
        // alone may be missing.
        if (imap is null && pop is null) return null;

        return new ServerConfig
        {
            Recommended = imap is not null ? AccountKind.Imap : AccountKind.Pop3,
            Imap = imap,
            Pop3 = pop,
            Smtp = smtp,
            Source = "ispdb"
        };

        // Takes the first element of that name whose type matches and whose socketType is SSL or
        // STARTTLS. A plain entry listed first is skipped, so a later encrypted one is chosen.
        XElement? Pick(string name, string type) => provider.Elements(name).FirstOrDefault(e =>
            e.Attribute("type")?.Value == type &&
            e.Element("socketType")?.Value is "SSL" or "STARTTLS");
    }

    static ServerSettings? Read(XElement? e, string address)
    {
        if (e is null) return null;

        var security = e.Element("socketType")?.Value switch
        {
            "SSL" => ConnectionSecurity.SslTls,
            "STARTTLS" => ConnectionSecurity.StartTls,
            _ => ConnectionSecurity.None
        };
        // Any socketType other than SSL or STARTTLS, or a missing one, yields no settings.
        if (security == ConnectionSecurity.None) return null;

        var username = e.Element("username")?.Value ?? "%EMAILADDRESS%";
        username = username
            .Replace("%EMAILADDRESS%", address, StringComparison.Ordinal)
            .Replace("%EMAILLOCALPART%", address.Split('@')[0], StringComparison.Ordinal)
            .Replace("%EMAILDOMAIN%", Domain(address), StringComparison.Ordinal);

        // A missing hostname becomes empty, and a missing or unparsable port becomes 0.
        return new ServerSettings
        {
            Host = e.Element("hostname")?.Value ?? string.Empty,
            Port = int.TryParse(e.Element("port")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var port) ? port : 0,
            Security = security,
            // Empty when it is just the address: the connection defaults to that.
            UserName = username.Equals(address, StringComparison.OrdinalIgnoreCase) ? string.Empty : username
        };
    }

    /// <summary>A guess at where the domain's Exchange Web Services endpoint lives.</summary>
    public static string GuessEwsUrl(string address)
    {
        var domain = Domain(address);
        return domain.Length == 0 ? string.Empty : "https://mail." + domain + "/EWS/Exchange.asmx";
    }
}
