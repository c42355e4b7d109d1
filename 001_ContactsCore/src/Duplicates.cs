using System.Text.Json;

namespace Contacts.Core;

/// <summary>
/// Cards that stand for the same person or company: finding them, choosing the one to keep and
/// folding the others into it.
/// </summary>
public static class Duplicates
{
    /// <summary>
    /// Cards with the same name (accents and case aside) form a set; a set whose cards hold the
    /// same information throughout is exact. Group cards and cards with no name are left out.
    /// Exact sets come first, otherwise the order is that of the cards.
    /// </summary>
    public static List<DuplicateSet<T>> Find<T>(IEnumerable<T> cards, Func<T, ContactData> data) =>
        cards.Select(c => (Card: c, Data: data(c)))
            .Where(c => !c.Data.IsGroup)
            .GroupBy(c => NameKey(c.Data))
            .Where(g => g.Key.Length > 0 && g.Count() > 1)
            .Select(g => new DuplicateSet<T>([.. g.Select(c => c.Card)],
                g.Select(c => ContentKey(c.Data)).Distinct().Count() == 1))
            .OrderByDescending(s => s.IsExact)
            .ToList();

    /// <summary>The index of the card holding the most information; the first of equals.</summary>
    public static int PickKeeper(IReadOnlyList<ContactData> cards)
    {
        var best = 0;
        for (var i = 1; i < cards.Count; i++)
            if (Weight(cards[i]) > Weight(cards[best])) best = i;
        return best;
    }

    /// <summary>
    /// The keeper with what only the others hold added: empty fields filled, phones, emails and
    /// the other lists joined without repeats, and notes that differ appended. The keeper's own
    /// values and its Uid stay.
    /// </summary>
    public static ContactData Merge(ContactData keeper, IEnumerable<ContactData> others)
    {
        var m = keeper.Clone();
        foreach (var o in others)
        {
            m.Prefix = Fill(m.Prefix, o.Prefix);
            m.FirstName = Fill(m.FirstName, o.FirstName);
            m.MiddleName = Fill(m.MiddleName, o.MiddleName);
            m.LastName = Fill(m.LastName, o.LastName);
            m.Suffix = Fill(m.Suffix, o.Suffix);
            m.Nickname = Fill(m.Nickname, o.Nickname);
            m.PhoneticFirstName = Fill(m.PhoneticFirstName, o.PhoneticFirstName);
            m.PhoneticLastName = Fill(m.PhoneticLastName, o.PhoneticLastName);
            m.MaidenName = Fill(m.MaidenName, o.MaidenName);
            m.Company = Fill(m.Company, o.Company);
            m.Department = Fill(m.Department, o.Department);
            m.JobTitle = Fill(m.JobTitle, o.JobTitle);
            // Phones compare by their digits, so "+1 555 0100" and "15550100" are one number.
            Join(m.Phones, o.Phones, p => ContactSearch.Digits(p.Value) is { Length: > 0 } d ? d : Fold(p.Value));
            Join(m.Emails, o.Emails, e => Fold(e.Value));
            Join(m.Urls, o.Urls, u => Fold(u.Value));
            Join(m.Addresses, o.Addresses, a => Fold(a.OneLine));
            Join(m.Dates, o.Dates, d => d.Date.ToVCard4());
            Join(m.RelatedNames, o.RelatedNames, r => Fold(r.Value));
            Join(m.InstantMessages, o.InstantMessages, r => Fold(r.Value));
            Join(m.SocialProfiles, o.SocialProfiles, r => Fold(r.Value));
            m.Birthday ??= o.Birthday;
            if (m.Photo is not { Length: > 0 } && o.Photo is { Length: > 0 })
                (m.Photo, m.PhotoType) = (o.Photo, o.PhotoType);
            if (o.Note.Trim().Length > 0 && !m.Note.Contains(o.Note.Trim(), StringComparison.Ordinal))
                m.Note = m.Note.Trim().Length > 0 ? m.Note.TrimEnd() + "\n" + o.Note.Trim() : o.Note.Trim();
        }
        return m;
    }

    private static string NameKey(ContactData c)
    {
        var name = c.IsCompany || !c.HasPersonName
            ? c.Company
            : string.Join(' ', new[] { c.FirstName, c.MiddleName, c.LastName }.Where(s => !string.IsNullOrWhiteSpace(s)));
        return (c.IsCompany ? "company:" : "") + Fold(name);
    }

    /// <summary>Everything on the card but its Uid, as one string.</summary>
    private static string ContentKey(ContactData c)
    {
        var copy = c.Clone();
        copy.Uid = string.Empty;
        return JsonSerializer.Serialize(copy);
    }

    private static int Weight(ContactData c) =>
        new[] { c.Prefix, c.FirstName, c.MiddleName, c.LastName, c.Suffix, c.Nickname, c.PhoneticFirstName,
                c.PhoneticLastName, c.MaidenName, c.Company, c.Department, c.JobTitle, c.Note }
            .Count(s => !string.IsNullOrWhiteSpace(s))
        + c.Phones.Count + c.Emails.Count + c.Urls.Count + c.Addresses.Count + c.Dates.Count
        + c.RelatedNames.Count + c.InstantMessages.Count + c.SocialProfiles.Count
        + (c.Birthday is null ? 0 : 1) + (c.Photo is { Length: > 0 } ? 1 : 0);

    private static string Fill(string mine, string theirs) => string.IsNullOrWhiteSpace(mine) ? theirs : mine;

    private static void Join<TItem>(List<TItem> into, IEnumerable<TItem> from, Func<TItem, string> key)
    {
        var seen = into.Select(key).ToHashSet(StringComparer.Ordinal);
        into.AddRange(from.Where(i => seen.Add(key(i))));
    }

    private static string Fold(string s) => string.Join(' ', ContactSearch.Fold(s).Split(' ', StringSplitOptions.RemoveEmptyEntries));
}
