using System.Text.RegularExpressions;

namespace Contacts.Core;

/// <summary>Built-in vCard labels: the synced vocabulary both sides offer on labeled channels.</summary>
public static class ContactLabels
{
    public const string Home       = "home";
    public const string Work       = "work";
    public const string School     = "school";
    public const string Other      = "other";
    public const string Mobile     = "mobile";
    public const string IPhone     = "iPhone";
    public const string Main       = "main";
    public const string HomeFax    = "home fax";
    public const string WorkFax    = "work fax";
    public const string OtherFax   = "other fax";
    public const string Pager      = "pager";
    public const string HomePage   = "homepage";
    public const string Anniversary = "anniversary";

    /// <summary>
    /// vCard label as Contacts wants it: a built-in word is camel-cased and wrapped as
    /// <c>_$!&lt;Word&gt;!$_</c> ("home fax" ⇄ <c>_$!&lt;HomeFax&gt;!$_</c>); anything else
    /// stays as written.
    /// </summary>
    public static string ToApple(string label)
    {
        // Every built-in list is searched, so a word from any field wraps; "home fax" gives
        // HomeFax. A label matched only by case still wraps in its built-in spelling.
        string? builtIn = Phone.Concat(Email).Concat(Url).Concat(Date).Concat(Related)
            .FirstOrDefault(l => l.Equals(label, StringComparison.OrdinalIgnoreCase));
        if (builtIn is null) return label;
        string camel = string.Concat(builtIn.Split(' ')
            .Select(w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..]));
        // The plain camel-casing of "homepage" would give "Homepage"; FromApple also accepts
        // "HomePage" back.
        if (builtIn == HomePage) camel = "HomePage";
        // "iPhone" keeps its lower-case first letter; camel-casing would give "IPhone".
        if (builtIn == IPhone)   camel = IPhone;
        return "_$!<" + camel + ">!$_";
    }

    /// <summary>vCard label ⇄ ours: unwraps Contacts' <c>_$!&lt;iPhone&gt;!$_</c> and turns a
    /// wrapped <c>MyType</c> into <c>my type</c>; any other text comes back trimmed.</summary>
    public static string FromApple(string text)
    {
        string t = text.Trim();
        if (t.StartsWith("_$!<", StringComparison.Ordinal) && t.EndsWith(">!$_", StringComparison.Ordinal))
        {
            string camel = t[4..^4];
            // Checked before the regex, which would split "iPhone" into "i phone".
            if (camel == IPhone) return IPhone;
            if (camel.Equals("HomePage", StringComparison.OrdinalIgnoreCase)) return HomePage;
            // A space goes between each lower-case letter and the capital after it, so "HomeFax"
            // gives "home fax" and "WorkFax" gives "work fax".
            return Regex.Replace(camel, "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant();
        }
        return t;
    }

    /// <summary>
    /// The match ignores case, so "Home" counts as built-in against "home".
    /// </summary>
    public static bool IsCustom(string label, IReadOnlyList<string> builtIn)
        => !builtIn.Contains(label, StringComparer.OrdinalIgnoreCase);

    /// <summary>Custom against every built-in list, so a label offered for any field is not custom.</summary>
    public static bool IsCustom(string label)
        => IsCustom(label, [.. Phone, .. Email, .. Url, .. Address, .. Date, .. Related]);

    // The spelling-blind form services are compared by: letters and digits, lower case.
    private static string Squash(string s) => new(s.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// The service token that goes in the vCard: a built-in social profile squashed, a
    /// built-in instant messenger without spaces and hyphens, a custom one as written.
    /// </summary>
    public static string ServiceType(string service, bool social)
    {
        // Squashing matches spellings such as "google-talk" or "Sina weibo" to the built-in entry.
        string? builtIn = (social ? SocialProfile : InstantMessage)
            .FirstOrDefault(s => Squash(s) == Squash(service));
        if (builtIn is null) return service.Trim();
        // A social profile is written squashed ("Sina Weibo" gives "sinaweibo"), and a messenger
        // keeps its case ("Gadu-Gadu" gives "GaduGadu").
        return social ? Squash(builtIn) : builtIn.Replace(" ", "").Replace("-", "");
    }

    /// <summary>A vCard service token back to its spelled-out service name.</summary>
    public static string ServiceName(string written, bool social)
    {
        string s = written.Trim();
        // Both lists are tried, with the requested kind first, so a token filed under the other
        // kind still resolves; "Facebook" is in both lists.
        string? builtIn = (social ? SocialProfile.Concat(InstantMessage) : InstantMessage.Concat(SocialProfile))
            .FirstOrDefault(k => Squash(k) == Squash(s));
        if (builtIn is not null) return builtIn;
        if (s.Length == 0) return Other;
        // A short unknown token is taken as an acronym ("icq2" stays mixed case, "xmp" gives
        // "XMP"); a longer one only gets its first letter raised.
        return s.Length > 3 ? char.ToUpperInvariant(s[0]) + s[1..] : s.ToUpperInvariant();
    }

    /// <summary>The profile URL behind a handle from a known service, the string itself when
    /// it is already a URL, or <c>null</c> when it names no service this can expand.</summary>
    public static string? SocialProfileUrl(string service, string user)
    {
        string u = user.Trim();
        // A full URL is returned even when the service is unknown.
        if (u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || u.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return u;
        string handle = u.TrimStart('@');
        // An empty handle, or one with inner whitespace, cannot form a path segment.
        if (handle.Length == 0 || handle.Any(char.IsWhiteSpace)) return null;
        // The handle is escaped, so any '/' or '?' inside it stays within the path.
        string enc = Uri.EscapeDataString(handle);
        return Squash(service) switch
        {
            "twitter" or "x"  => "https://twitter.com/" + enc,
            "facebook"        => "https://www.facebook.com/" + enc,
            "linkedin"        => "https://www.linkedin.com/in/" + enc,
            "instagram"       => "https://www.instagram.com/" + enc,
            "flickr"          => "https://www.flickr.com/photos/" + enc,
            "bluesky"         => "https://bsky.app/profile/" + enc,
            "mastodon"        => handle.Split('@') is [{ Length: > 0 } name, { } host] && host.Contains('.')
                                    ? "https://" + host + "/@" + Uri.EscapeDataString(name)
                                    : null,
            _ => null,
        };
    }

    /// <summary>
    /// The order of each list is the order the labels are offered in, and ToApple searches them in
    /// this order.
    /// </summary>
    public static IReadOnlyList<string> Phone { get; } =
        [Mobile, IPhone, Home, Work, Main, HomeFax, WorkFax, OtherFax, Pager, Other];

    public static IReadOnlyList<string> Email { get; } = [Home, Work, School, Other];

    public static IReadOnlyList<string> Url { get; } = [HomePage, Home, Work, School, Other];

    public static IReadOnlyList<string> Address { get; } = [Home, Work, School, Other];

    public static IReadOnlyList<string> Date { get; } = [Anniversary, Other];

    public static IReadOnlyList<string> Related { get; } =
        ["mother", "father", "parent", "brother", "sister", "child",
         "friend", "spouse", "partner", "assistant", "manager", Other];

    public static IReadOnlyList<string> InstantMessage { get; } =
        ["Skype", "Facebook", "Google Talk", "AIM", "Yahoo", "ICQ", "Jabber",
         "MSN", "QQ", "Gadu-Gadu"];

    public static IReadOnlyList<string> SocialProfile { get; } =
        ["Twitter", "Facebook", "LinkedIn", "Instagram", "Mastodon", "Bluesky",
         "Flickr", "Yelp", "Sina Weibo"];
}
