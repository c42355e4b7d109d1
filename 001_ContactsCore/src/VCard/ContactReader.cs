namespace Contacts.Core.VCard;


/// <summary>Builds a <see cref="ContactData"/> from a parsed vCard.</summary>
public static class ContactReader
{
    public static ContactData Read(VCardDocument card)
    {
        var data = new ContactData { Uid = card.Text("UID")?.Trim() ?? string.Empty };

        // A group card is a plain list of members. Member references may follow Apple's older convention X-ADDRESSBOOKSERVER-MEMBER rather than RFC 6350 MEMBER, so both are accepted. A card can also declare itself a group with KIND:group.
        var kind = card.Text("KIND") ?? card.Text("X-ADDRESSBOOKSERVER-KIND");
        data.IsGroup = string.Equals(kind?.Trim(), "group", StringComparison.OrdinalIgnoreCase);

        var n = card["N"]?.Components ?? Array.Empty<string>();
        string At(int i) => i < n.Count ? n[i].Trim() : string.Empty;

        if (data.IsGroup)
        {
            // A group without an FN takes its name from the first N component.
            data.GroupName = card.Text("FN")?.Trim() is { Length: > 0 } name ? name : At(0);
            data.MemberUids = [.. card.All("X-ADDRESSBOOKSERVER-MEMBER")
                .Concat(card.All("MEMBER"))
                .Select(p => MemberUid(p.Text))
                .Where(u => u.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)];
            data.Note = card.Text("NOTE") ?? string.Empty;
            return data;
        }

        data.LastName = At(0);
        data.FirstName = At(1);
        data.MiddleName = At(2);
        data.Prefix = At(3);
        data.Suffix = At(4);
        data.Nickname = card["NICKNAME"] is { } nick
            ? string.Join(", ", VText.SplitList(nick.RawValue)) : string.Empty;
        data.PhoneticFirstName = card.Text("X-PHONETIC-FIRST-NAME") ?? string.Empty;
        data.PhoneticLastName = card.Text("X-PHONETIC-LAST-NAME") ?? string.Empty;
        data.MaidenName = card.Text("X-MAIDENNAME") ?? string.Empty;

        var org = card["ORG"]?.Components ?? Array.Empty<string>();
        data.Company = org.Count > 0 ? org[0].Trim() : string.Empty;
        // Every ORG component after the first is joined into one department, so "Acme;Sales;EU"
        // gives "Sales, EU".
        data.Department = string.Join(", ", org.Skip(1).Select(o => o.Trim()).Where(o => o.Length > 0));
        data.JobTitle = card.Text("TITLE")?.Trim() ?? string.Empty;
        // A card counts as a company either through the vendor X-ABSHOWAS flag or through
        // KIND:org.
        data.IsCompany = string.Equals(card.Text("X-ABSHOWAS")?.Trim(), "COMPANY",
            StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind?.Trim(), "org", StringComparison.OrdinalIgnoreCase);

        // A card with neither a person's name nor a company carries its name in FN.
        if (!data.HasPersonName && string.IsNullOrWhiteSpace(data.Company))
        {
            var full = card.Text("FN")?.Trim();
            if (full is { Length: > 0 })
            {
                // FN fills the company for a company card and the first name for everyone else, so
                // that the record is never left without a name.
                if (data.IsCompany) data.Company = full; else data.FirstName = full;
            }
        }

        data.Phones = [.. card.All("TEL").Select(p => new LabeledValue(PhoneLabel(card, p), PhoneValue(p)))
            .Where(v => v.Value.Length > 0)];
        data.Emails = [.. card.All("EMAIL").Select(p => new LabeledValue(SimpleLabel(card, p, ContactLabels.Email), p.Text.Trim()))
            .Where(v => v.Value.Length > 0)];
        data.Urls = [.. card.All("URL").Select(p => new LabeledValue(SimpleLabel(card, p,
            ContactLabels.Url), p.Text.Trim())).Where(v => v.Value.Length > 0)];

        data.Addresses = [.. card.All("ADR").Select(p => Address(card, p)).Where(a => !a.IsEmpty)];

        if (card["BDAY"] is { } bday)
            data.Birthday = PartialDate.Parse(bday.Text, bday.Param("X-APPLE-OMIT-YEAR"));
        foreach (var p in card.All("X-ABDATE"))
        {
            var d = PartialDate.Parse(p.Text, p.Param("X-APPLE-OMIT-YEAR"));
            if (d is not null) data.Dates.Add(new LabeledDate(GroupLabel(card, p) ?? "other", d));
        }
        foreach (var p in card.All("ANNIVERSARY"))
        {
            if (PartialDate.Parse(p.Text, null) is { } d) data.Dates.Add(new LabeledDate("anniversary", d));
        }

        foreach (var p in card.All("X-ABRELATEDNAMES"))
        {
            var v = p.Text.Trim();
            if (v.Length > 0) data.RelatedNames.Add(new LabeledValue(GroupLabel(card, p) ?? "other", v));
        }
        // Relations can also be a RELATED whose value is a name rather than a "urn:uuid:" reference. The TYPE is then the relation ("FATHER RELATED:BOB") rather than a delivery preference.
        foreach (var p in card.All("RELATED"))
        {
            var v = p.Text.Trim();
            // A urn: value refers to another card rather than naming a person, so it is not
            // recorded as a related name.
            if (v.Length == 0 || v.StartsWith("urn:", StringComparison.OrdinalIgnoreCase)) continue;
            // The first TYPE other than "pref" becomes the relation label, so "FATHER RELATED:BOB"
            // is recorded as "father" with the value "BOB", assuming Types holds lowercase
            // strings.
            var label = p.Types.FirstOrDefault(t => t != "pref") ?? "other";
            data.RelatedNames.Add(new LabeledValue(label, v));
        }

        data.InstantMessages = [.. InstantMessages(card)];
        data.SocialProfiles = [.. card.All("X-SOCIALPROFILE")
            .Select(p => new LabeledValue(ContactLabels.ServiceName(p.Types.FirstOrDefault() ?? "", true),
                SocialUser(p)))
            .Where(v => v.Value.Length > 0)];

        data.Note = card.Text("NOTE") ?? string.Empty;
        (data.Photo, data.PhotoType) = Photo(card["PHOTO"]);

        return data;
    }

    /// <summary>A member reference reduced to the bare UUID, so it matches the UID property of contacts, which are stored bare. A <c>urn:uuid:</c> prefix is removed.</summary>
    public static string MemberUid(string reference)
    {
        var u = reference.Trim();
        // The length 9 is the length of "urn:uuid:".
        if (u.StartsWith("urn:uuid:", StringComparison.OrdinalIgnoreCase)) u = u[9..];
        return u;
    }

    /// <summary>A UID with its scheme removed and its case folded, for comparing references written in different dialects.</summary>
    public static string NormalizeUid(string uid) => MemberUid(uid).ToLowerInvariant();

    /// <summary>The user part of a <c>X-SOCIALPROFILE</c> — the <c>X-USER</c> parameter when present, otherwise the value with any <c>x-apple:</c> prefix removed.</summary>
    static string SocialUser(VProperty p)
    {
        if (p.Param("X-USER") is { Length: > 0 } user) return user.Trim();
        var v = p.Text.Trim();
        const string apple = "x-apple:";
        return v.StartsWith(apple, StringComparison.OrdinalIgnoreCase) ? v[apple.Length..] : v;
    }

    static string? GroupLabel(VCardDocument card, VProperty p)
    {
        // Only the first X-ABLABEL in the property's group counts, and a blank label gives null so
        // that the caller falls back to its own default.
        var label = card.InGroup(p.Group).FirstOrDefault(x => x.Name == "X-ABLABEL");
        return label is not null && label.Text.Trim().Length > 0
            ? ContactLabels.FromApple(label.Text)
            : null;
    }

    /// <summary>A phone's <c>TEL</c> value, either a bare number or a <c>tel:</c> URI reduced to its unescaped number.</summary>
    static string PhoneValue(VProperty p)
    {
        var v = p.Text.Trim();
        const string tel = "tel:";
        return v.StartsWith(tel, StringComparison.OrdinalIgnoreCase)
            ? Uri.UnescapeDataString(v[tel.Length..]) : v;
    }

    static string PhoneLabel(VCardDocument card, VProperty p)
    {
        if (GroupLabel(card, p) is { } grouped) return grouped;
        var types = p.Types;
        // Checks run in priority order, so a TEL typed both "cell" and "home" is labelled
        // "mobile", and a fax typed "home" becomes "home fax" rather than "home".
        if (types.Contains("iphone")) return "iPhone";
        if (types.Contains("cell")) return "mobile";
        if (types.Contains("main")) return "main";
        if (types.Contains("fax")) return types.Contains("home") ? "home fax" : types.Contains("work") ? "work fax" : "other fax";
        if (types.Contains("pager")) return "pager";
        if (types.Contains("home")) return "home";
        if (types.Contains("work")) return "work";
        return "other";
    }

    static string SimpleLabel(VCardDocument card, VProperty p, IReadOnlyList<string> builtIn)
    {
        if (GroupLabel(card, p) is { } grouped) return grouped;
        var types = p.Types;
        foreach (var t in builtIn)
            if (types.Contains(t.ToLowerInvariant())) return t;
        return "other";
    }

    static PostalAddress Address(VCardDocument card, VProperty p)
    {
        // ADR components: PO box; extended (apartment…); street; locality; region; postal code; country
        var parts = p.Components;
        string At(int i) => i < parts.Count ? parts[i].Trim() : string.Empty;
        // The PO box, extended and street components are joined by newlines, with empty ones
        // dropped, so that no blank lines appear.
        var street = string.Join('\n', new[] { At(0), At(1), At(2) }.Where(s => s.Length > 0));
        return new PostalAddress(SimpleLabel(card, p, ContactLabels.Address),
            street, At(3), At(4), At(5), At(6));
    }

    /// <summary>Instant messaging from both dialects. RFC 6350 <c>IMPP</c> carries a URI whose scheme names the service (<c>xmpp:</c>, <c>aim:</c>, <c>irc:</c>, <c>x-skype:</c>) or, optionally, a service type; Contacts.app's older form is a vendor property per service (<c>X-AIM</c>, <c>X-JABBER</c>, <c>X-ICQ</c>, <c>X-MSN</c>, <c>X-YAHOO</c>). Both are read, since cards on other platforms use either.</summary>
    static IEnumerable<LabeledValue> InstantMessages(VCardDocument card)
    {
        // The seen set is shared across both passes, so a handle given both as IMPP and as a
        // vendor property appears once, labelled by the IMPP entry that comes first. Comparison
        // ignores case.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in card.All("IMPP"))
        {
            var raw = p.Text.Trim();
            var separator = raw.IndexOf(':');
            // A value with no colon, or one that starts with a colon, has no scheme and is taken
            // whole as the address.
            var scheme = separator > 0 ? raw[..separator] : string.Empty;
            var address = separator > 0 ? raw[(separator + 1)..] : raw;
            // An explicit service type wins over a group label, and either one wins over the URI
            // scheme.
            var service = p.Param("X-SERVICE-TYPE") ?? GroupLabel(card, p) ?? scheme;
            if (address.Length > 0 && seen.Add(address))
                yield return new LabeledValue(ContactLabels.ServiceName(service, false), address);
        }
        // Vendor properties are read in table order, so for a handle repeated under several of
        // them the earlier entry in the table names the service.
        foreach (var (name, service) in LegacyIm)
            foreach (var p in card.All(name))
            {
                var value = p.Text.Trim();
                if (value.Length > 0 && seen.Add(value))
                    yield return new LabeledValue(ContactLabels.ServiceName(service, false), value);
            }
    }

    static readonly (string Property, string Service)[] LegacyIm =
    [
        ("X-AIM", "AIM"), ("X-JABBER", "Jabber"), ("X-MSN", "MSN"), ("X-YAHOO", "Yahoo"),
        ("X-ICQ", "ICQ"), ("X-SKYPE", "Skype"), ("X-SKYPE-USERNAME", "Skype"),
        ("X-QQ", "QQ"), ("X-GOOGLE-TALK", "Google Talk"), ("X-GTALK", "Google Talk"),
    ];

    /// <summary>PHOTO in either dialect: a <c>data:</c> URI (vCard 4.0) or <c>ENCODING=b</c> with a bare base64 body (3.0).</summary>
    internal static (byte[]?, string?) Photo(VProperty? photo)
    {
        if (photo is null) return (null, null);
        // RawValue rather than Text is decoded, so the base64 body is read exactly as it appeared
        // in the card.
        var value = photo.RawValue.Trim();
        try
        {
            if (value.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                var comma = value.IndexOf(',');
                if (comma < 0) return (null, null);
                // The slice starts at 5 to skip "data:", so "data:image/png;base64,..." gives meta
                // "image/png;base64". A URI that is not base64 yields no photo at all rather than
                // a guess at its encoding.
                var meta = value[5..comma];
                if (!meta.Contains(";base64", StringComparison.OrdinalIgnoreCase)) return (null, null);
                var type = meta.Split(';')[0];
                var decoded = Convert.FromBase64String(value[(comma + 1)..]);
                // A data URI with an empty media type, as in "data:;base64,...", is reported as
                // JPEG.
                return (decoded, type is { Length: > 0 } ? type : "image/jpeg");
            }

            var encoding = photo.Param("ENCODING");
            if (encoding is not null && (encoding.Equals("b", StringComparison.OrdinalIgnoreCase)
                || encoding.Equals("base64", StringComparison.OrdinalIgnoreCase)))
            {
                // An encoded body may be folded across lines, so unfold and strip blanks before decoding.
                var body = new string(value.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
                var t = photo.Types.FirstOrDefault() ?? "jpeg";
                // A TYPE of "png" becomes "image/png", while a full media type such as "image/png"
                // passes through unchanged. Without any TYPE the photo is reported as
                // "image/jpeg".
                return (Convert.FromBase64String(body), t.Contains('/') ? t : $"image/{t}");
            }
        }
        catch (FormatException) { }
        // A body that fails to decode, or a PHOTO in any other form such as a plain link, yields
        // no photo instead of an exception.
        return (null, null);
    }
}
