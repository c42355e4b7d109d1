using System.Text;

namespace Contacts.Core;

/// <summary>Search over a card's text.</summary>
public static class ContactSearch
{
    /// <summary>All the matchable text of a card, one string.</summary>
    public static string Text(ContactData d)
        => Fold(string.Join('\n',
            new[] { d.FirstName, d.MiddleName, d.LastName, d.Nickname, d.Prefix, d.Suffix,
                    d.MaidenName, d.PhoneticFirstName, d.PhoneticLastName, d.Company, d.Department,
                    d.JobTitle, d.Note, d.GroupName }
                .Concat(d.Emails.Select(e => e.Value))
                .Concat(d.Phones.Select(p => p.Value))
                .Concat(d.Phones.Select(p => Digits(p.Value)))
                .Concat(d.Urls.Select(u => u.Value))
                .Concat(d.Addresses.Select(a => a.OneLine))
                .Concat(d.RelatedNames.Select(r => r.Value))
                .Concat(d.InstantMessages.Select(r => r.Value))
                .Concat(d.SocialProfiles.Select(r => r.Value))
                .Where(s => !string.IsNullOrWhiteSpace(s))));

    /// <summary>True when every word of the query is somewhere in the text, and a
    /// phone-shaped word matches the digits there.</summary>
    public static bool Matches(string text, string query)
    {
        // Folding the query in the same way as Text lets "Jose" match "José". This assumes the
        // text passed in came from Text.
        foreach (string word in Fold(query).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Each word is a plain substring test, and all words must match, in any order.
            if (text.Contains(word, StringComparison.Ordinal)) continue;
            string digits = Digits(word);
            // At least three digits are needed, so a word like "1" or "a1" cannot match through
            // the digit copies.
            if (digits.Length >= 3 && IsPhoneLike(word) && text.Contains(digits, StringComparison.Ordinal))
                continue;
            return false;
        }
        return true;
    }

    /// <summary>A word with at least one digit and only phone punctuation around them.</summary>
    public static bool IsPhoneLike(string s)
        => s.Any(char.IsAsciiDigit) && s.All(c => char.IsAsciiDigit(c)
            || c is ' ' or '(' or ')' or '+' or '-' or '.' or '/');

    public static string Digits(string s)
        => new(s.Where(char.IsAsciiDigit).ToArray());

    /// <summary>Accents and lowercase.</summary>
    public static string Fold(string s)
    {
        var sb = new StringBuilder(s.Length);
        string d = s.Normalize(NormalizationForm.FormD);
        // Dropping the nonspacing marks after decomposition removes the accents.
        foreach (char c in d)
            if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        // Recomposing puts any remaining combined characters back in the form that the stored text
        // uses.
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
