/*
 * Turns dates, byte counts and names into short display strings and picks avatar colours. Dates
 * are converted to local time and formatted in the current culture, and the colour table is the
 * only shared state.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Mail.Core;

namespace Mail.ViewModels;

/// <summary>Formatting helpers shared by views and view models.</summary>
public static class Formatting
{
    /// <summary>
    /// Today gives the time, yesterday gives "Yesterday", two to six days back gives the weekday
    /// name, and older or future dates give the short date.
    /// </summary>
    public static string ListDate(DateTimeOffset date)
    {
        var local = date.ToLocalTime();
        var today = DateTime.Today;
        if (local.Date == today)
            return local.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
        if (local.Date == today.AddDays(-1))
            return "Yesterday";
        if (local.Date > today.AddDays(-7) && local.Date < today)
            return local.ToString("dddd", System.Globalization.CultureInfo.CurrentCulture);
        return local.ToString("d", System.Globalization.CultureInfo.CurrentCulture);
    }

    public static string FullDate(DateTimeOffset date)
    {
        var local = date.ToLocalTime();
        return local.ToString("D", System.Globalization.CultureInfo.CurrentCulture) + " at " +
               local.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Each unit has its own precision, so 1600 bytes gives "2 KB" and 5,500,000 gives "5.2 MB".
    /// Negative values fall into the bytes branch.
    /// </summary>
    public static string Size(long bytes) => bytes switch
    {
        < 1024 => bytes + " bytes",
        < 1024 * 1024 => (bytes / 1024.0).ToString("0") + " KB",
        < 1024 * 1024 * 1024 => (bytes / (1024.0 * 1024.0)).ToString("0.#") + " MB",
        _ => (bytes / (1024.0 * 1024.0 * 1024.0)).ToString("0.##") + " GB"
    };

    /// <summary>Initials for a contact avatar.</summary>
    public static string Initials(string name)
    {
        // Only words that start with a letter or digit count. Any '@' in the name means a single
        // initial, so "info.desk@host" gives "I". Otherwise the first letters of the first and
        // last words are used, so "alpha beta gamma" gives "AG".
        var words = name.Split([' ', '.', '_', '-', '@'], StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetterOrDigit(w[0])).ToList();
        if (words.Count == 0) return "?";
        if (words.Count == 1 || name.Contains('@'))
            return char.ToUpper(words[0][0], System.Globalization.CultureInfo.CurrentCulture).ToString();
        return $"{char.ToUpper(words[0][0], System.Globalization.CultureInfo.CurrentCulture)}" +
               $"{char.ToUpper(words[^1][0], System.Globalization.CultureInfo.CurrentCulture)}";
    }

    private static readonly Avalonia.Media.Color[] AvatarColors =
    [
        Avalonia.Media.Color.Parse("#0B4F72"), Avalonia.Media.Color.Parse("#0E7C66"),
        Avalonia.Media.Color.Parse("#8A5A12"), Avalonia.Media.Color.Parse("#6B4C9A"),
        Avalonia.Media.Color.Parse("#A23B5A"), Avalonia.Media.Color.Parse("#2F6F9F"),
        Avalonia.Media.Color.Parse("#5B6B2E"), Avalonia.Media.Color.Parse("#7A4A3A")
    ];

    public static Avalonia.Media.IBrush AvatarBrush(string key)
    {
        unchecked
        {
            // The key is lowercased so its case does not change the colour. Unchecked lets the
            // hash wrap, and the uint cast keeps the index non-negative. For key "ab", 97*31+98 =
            // 3105, and 3105 % 8 = 1.
            var hash = 0;
            foreach (var ch in key.ToLowerInvariant())
                hash = (hash * 31) + ch;
            return new Avalonia.Media.SolidColorBrush(
                AvatarColors[(uint)hash % AvatarColors.Length]);
        }
    }
}
