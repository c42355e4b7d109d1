using System.Globalization;

namespace Contacts.Core;

/// <summary>
/// A date where the year may be unknown ("--0315").
/// </summary>
public sealed record PartialDate(int? Year, int Month, int Day)
{
    /// <summary>
    /// The sentinel year written when a date has no real year.
    /// </summary>
    public const int AppleNoYear = 1604;

    /// <summary>
    /// Parses "YYYYMMDD", "YYYY-MM-DD", "--MMDD" or "--MM-DD"; returns null
    /// for anything unparseable. An optional date-time suffix (T...) is ignored.
    /// </summary>
    /// <param name="text">The date string to parse.</param>
    /// <param name="omitYear">When the embedded year equals this value, the result has no year.</param>
    public static PartialDate? Parse(string? text, string? omitYear = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var value = text.Trim();
        var tIndex = value.IndexOf('T');
        // Only a T after the first character is cut off; a value starting with T is left whole and
        // fails to parse below.
        if (tIndex > 0) value = value[..tIndex];

        int? year = null;
        int month, day;
        if (value.StartsWith("--", StringComparison.Ordinal))
        {
            // Dashes are removed, so "--03-15" and "--0315" both become "0315".
            var body = value[2..].Replace("-", "");
            if (body.Length != 4
                || !int.TryParse(body[..2], out month)
                || !int.TryParse(body[2..], out day))
                return null;
        }
        else
        {
            // "1999-01-01" and "19990101" both become "19990101", which is split into 1999, 01 and
            // 01.
            var digits = value.Replace("-", "");
            if (digits.Length != 8
                || !int.TryParse(digits[..4], out var parsedYear)
                || !int.TryParse(digits.Substring(4, 2), out month)
                || !int.TryParse(digits[6..], out day))
                return null;
            // DateTime needs a year of at least 1, so year 0000 is rejected here.
            if (parsedYear < 1) return null;
            year = parsedYear;
            // The year is compared as text in invariant form, so omitYear "1604" matches 1604 but
            // "01604" does not.
            if (omitYear is not null && omitYear == parsedYear.ToString(CultureInfo.InvariantCulture))
                year = null;
        }

        // Without a year, leap year 2000 is used so that February 29 is accepted. With a year, the
        // day is checked against that year, so 1999-02-29 returns null.
        if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year ?? 2000, month))
            return null;
        return new PartialDate(year, month, day);
    }

    /// <summary>vCard 4 value: "1999-01-01" with a year, "--0101" without.</summary>
    public string ToVCard4() => Year is { } y
        ? $"{y:0000}-{Month:00}-{Day:00}"
        : $"--{Month:00}{Day:00}";

    /// <summary>vCard 3.0 value: "YYYY-MM-DD", using the sentinel year when none is known.</summary>
    public string ToVCard3() => $"{Year ?? AppleNoYear:0000}-{Month:00}-{Day:00}";

    /// <summary>
    /// A concrete <see cref="DateTime"/> for the date; null when the year is unknown.
    /// </summary>
    public DateTime? ToDateTime() => Year is { } y ? new DateTime(y, Month, Day) : null;

    /// <summary>Human-readable, dropping the year when it is unknown.</summary>
    public string Display(CultureInfo? culture = null)
    {
        culture ??= CultureInfo.CurrentCulture;
        // Leap year 2000 stands in for an unknown year so that February 29 still makes a valid
        // DateTime.
        var stand = new DateTime(Year ?? 2000, Month, Day);
        if (Year is not null)
            return stand.ToString(
                culture.DateTimeFormat.LongDatePattern.Replace("dddd, ", "").Replace("dddd ", "").Trim(), culture);
        return stand.ToString(culture.DateTimeFormat.MonthDayPattern, culture);
    }

    public override string ToString() => ToVCard4();
}

/// <summary>A date with its type label (anniversary et al.).</summary>
public sealed record LabeledDate(string Label, PartialDate Date);
