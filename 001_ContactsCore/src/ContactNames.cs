using System.Globalization;

namespace Contacts.Core;

/// <summary>A card's name, for display and for lists.</summary>
public static class ContactNames
{
    /// <summary>What the record is called in lists: the full name, else the company,
    /// else whatever it has, else "No Name".</summary>
    public static string Display(ContactData c, NameOrder order)
    {
        if (c.IsGroup)
            return string.IsNullOrWhiteSpace(c.GroupName) ? "Untitled Group" : c.GroupName.Trim();
        if (c.IsCompany && !string.IsNullOrWhiteSpace(c.Company))
            return c.Company.Trim();
        string given = Join(c.FirstName, c.MiddleName), family = c.LastName.Trim();
        // Last-first is used only when both parts exist; otherwise the single part stands alone
        // without a comma.
        string name = order == NameOrder.LastFirst && family.Length > 0 && given.Length > 0
            ? family + ", " + given : Join(given, family);
        if (name.Length > 0)
            return string.IsNullOrWhiteSpace(c.Suffix) ? name : name + " " + c.Suffix.Trim();
        if (!string.IsNullOrWhiteSpace(c.Nickname)) return c.Nickname.Trim();
        if (!string.IsNullOrWhiteSpace(c.Company)) return c.Company.Trim();
        // The last fallback is the raw value of the first e-mail or phone, with no trimming.
        return c.Emails.FirstOrDefault()?.Value ?? c.Phones.FirstOrDefault()?.Value ?? "No Name";
    }

    /// <summary>The text to sort a card by: the company for a company card, else its names
    /// with phonetic spellings preferred, else its display name, or <c>""</c>.</summary>
    public static string SortKey(ContactData c, SortOrder sort)
    {
        if (c.IsCompany && !string.IsNullOrWhiteSpace(c.Company))
            return c.Company.Trim();
        // A phonetic name replaces its field only when it has text, so kana or pinyin readings
        // decide the order.
        string first = string.IsNullOrWhiteSpace(c.PhoneticFirstName) ? c.FirstName : c.PhoneticFirstName;
        string last = string.IsNullOrWhiteSpace(c.PhoneticLastName) ? c.LastName : c.PhoneticLastName;
        string key = sort == SortOrder.LastName ? Join(last, first) : Join(first, last);
        if (key.Length > 0) return key;
        string shown = Display(c, NameOrder.FirstLast);
        // "No Name" is filtered out so that unnamed cards get an empty key and sort as "#".
        return shown == "No Name" ? string.Empty : shown;
    }

    /// <summary>Up to two letters for the row placeholder when a card has no photo.</summary>
    public static string Initials(ContactData c)
    {
        if (c.IsGroup) return Initial(c.GroupName);
        if (c.IsCompany && !string.IsNullOrWhiteSpace(c.Company)) return Initial(c.Company);
        // Either half may be empty, so this can be a single letter.
        string both = Initial(c.FirstName) + Initial(c.LastName);
        if (both.Length > 0) return both;
        string name = Display(c, NameOrder.FirstLast);
        return Initial(name == "No Name" ? string.Empty : name);
    }

    private static string Initial(string s)
    {
        string t = s.Trim();
        if (t.Length == 0) return string.Empty;
        // One text element keeps a combined letter whole; a leading symbol or emoji is not
        // a letter and gives nothing.
        var enumerator = StringInfo.GetTextElementEnumerator(t);
        // The string is not empty here, so MoveNext always finds an element.
        enumerator.MoveNext();
        string glyph = (string)enumerator.Current!;
        return char.IsLetterOrDigit(glyph, 0) ? glyph.ToUpper(CultureInfo.CurrentCulture) : string.Empty;
    }

    /// <summary>The index the sort key files under: its first character once accents fold,
    /// or <c>#</c>.</summary>
    public static string Section(string sortKey)
    {
        string t = sortKey.Trim();
        if (t.Length == 0) return "#";
        // FormD splits "É" into "E" plus a mark, so it files under E.
        char first = t.Normalize(System.Text.NormalizationForm.FormD)[0];
        // Digits and symbols are filed under "#".
        return char.IsLetter(first) ? char.ToUpper(first, CultureInfo.CurrentCulture).ToString() : "#";
    }

    private static string Join(string a, string b)
        => string.Join(' ', new[] { a, b }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
}
