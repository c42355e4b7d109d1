using CommunityToolkit.Mvvm.ComponentModel;
using Contacts.Core;
using Contacts.Core.Accounts;
using Contacts.Core.VCard;

namespace Contacts.ViewModels;

/// <summary>
/// How every user-visible date, time, and number is formatted:
/// in the culture the system naturally formats them in. Partial dates
/// figure out where the year belongs from that culture's own pattern,
/// so a month-day input box keeps working in any language.
/// </summary>
public static class Fmt
{
    /// <summary>
    /// Read on every call, so a change of the current culture applies to the next value formatted.
    /// </summary>
    private static System.Globalization.CultureInfo Culture => System.Globalization.CultureInfo.CurrentCulture;

    public static string Time(DateTime t) => t.ToString(Culture.DateTimeFormat.ShortTimePattern, Culture);

    public static string Date(PartialDate d) => d.Display(Culture);

    /// <summary>The date as text a person can edit in the local format.</summary>
    public static string EditableDate(PartialDate? d)
    {
        if (d is null) return string.Empty;
        // A date without a year is formatted in 2000, a leap year, so 29 February still forms a
        // valid DateTime.
        return d.Year is { } y
            ? new DateTime(y, d.Month, d.Day).ToString(Culture.DateTimeFormat.ShortDatePattern, Culture)
            : new DateTime(2000, d.Month, d.Day).ToString(MonthDayShortPattern, Culture);
    }

    /// <summary>The short date format with the year removed.</summary>
    private static string MonthDayShortPattern
    {
        get
        {
            var pattern = Culture.DateTimeFormat.ShortDatePattern;
            var separator = Culture.DateTimeFormat.DateSeparator;
            // Drops every pattern segment that holds a year. For example, "M/d/yyyy" with "/"
            // becomes "M/d" and "dd.MM.yyyy" with "." becomes "dd.MM".
            var parts = pattern.Split(separator).Where(p => !p.Contains('y')).ToArray();
            // Any result other than exactly two segments falls back to "M/d", such as a pattern
            // whose parts are not split by the culture's separator.
            return parts.Length == 2 ? string.Join(separator, parts) : "M/d";
        }
    }

    /// <summary>The date field hint in the local format. Invariant: it is
    /// the fallback prompt, not a date text to parse.</summary>
    public static string DateHint =>
        Culture.DateTimeFormat.ShortDatePattern.ToUpperInvariant().Replace("MM", "M").Replace("DD", "D");

    public static bool TryParseDate(string? text, out PartialDate? date)
    {
        date = null;
        var t = (text ?? string.Empty).Trim();
        // Blank or null text counts as a successful parse to no date, so an emptied field clears
        // the value.
        if (t.Length == 0) return true;
        // The culture-independent form is tried before any local pattern.
        if (PartialDate.Parse(t) is { } iso)
        {
            date = iso;
            return true;
        }
        foreach (var pattern in new[]
        {
            MonthDayShortPattern, MonthDayShortPattern.Replace("MM", "M").Replace("dd", "d"),
            "MMMM d", "MMM d", "d MMMM", "d MMM", "MMMM d.", "d. MMMM",
        })
        {
            // The second attempt appends a year of 2000 to both text and pattern. Without a year,
            // parsing assumes the current one, which would reject 29 February in a non-leap year.
            if (DateTime.TryParseExact(t, pattern, Culture,
                    System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var md)
                || DateTime.TryParseExact(t + "/2000", pattern + "'/'yyyy", Culture,
                    System.Globalization.DateTimeStyles.AllowWhiteSpaces, out md))
            {
                // Only month and day are kept, so the placeholder year never reaches the result.
                date = new PartialDate(null, md.Month, md.Day);
                return true;
            }
        }
        // A general parse fills a missing year with the current one. The text must therefore hold
        // digits and state the parsed year itself, or "March 5" would gain this year.
        if (DateTime.TryParse(t, Culture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var full)
            && t.Any(char.IsDigit)
            && ContainsYear(t, full.Year))
        {
            // Reached only when the text states the year, so the year is kept.
            date = new PartialDate(full.Year, full.Month, full.Day);
            return true;
        }
        return false;
    }

    /// <summary>Whether the text states the year, either in full or in
    /// its last two digits.</summary>
    private static bool ContainsYear(string text, int year) =>
        text.Contains(year.ToString(System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal)
        || text.Contains((year % 100).ToString("00", System.Globalization.CultureInfo.InvariantCulture),
            StringComparison.Ordinal);

    /// <summary>"1 contact" / "3 contacts", evaluated where it is shown.</summary>
    public static string Count(int n, string one, string many) =>
        n == 1 ? $"1 {one}" : $"{n.ToString("N0", Culture)} {many}";

    /// <summary>Age from a full birthday relative to a day, or null when it
    /// has no year or the day is before it.</summary>
    public static string? Age(PartialDate birthday, DateTime today)
    {
        if (birthday.Year is not { } y) return null;
        // For example, a birthday of 15 June 1990 on 14 June 2024 gives 34 here, then 33 after the
        // next step.
        var age = today.Year - y;
        // The year is not yet complete until the month and day of the birthday are reached.
        if (today.Month < birthday.Month || (today.Month == birthday.Month && today.Day < birthday.Day)) age--;
        // A birthday after the given day yields no age rather than a negative one.
        return age < 0 ? null : $"{age} years old";
    }
}

/// <summary>
/// One connected account: its settings, its transport, and the books under
/// it.
/// </summary>
public sealed partial class AccountViewModel(AccountSettings settings, IContactAccount account, AccountData data)
    : ObservableObject
{
    public AccountSettings Settings { get; } = settings;

    /// <summary>
    /// The transport and data can be swapped while Books and Gate keep their identity.
    /// </summary>
    public IContactAccount Account { get; set; } = account;

    public AccountData Data { get; set; } = data;

    /// <summary>One sync at a time per account.</summary>
    public SemaphoreSlim Gate { get; } = new(1, 1);

    /// <summary>The books under this account, in their current order.</summary>
    public List<BookViewModel> Books { get; } = [];

    public string DisplayName => Settings.DisplayName;

    public void NotifyNameChanged() => OnPropertyChanged(nameof(DisplayName));

    public bool IsLocal => Settings.Kind == AccountKind.Local;

    public string KindLabel => Settings.Kind switch
    {
        AccountKind.Local => "On this computer",
        AccountKind.OAuthGoogle => "Google",
        AccountKind.OAuthMicrosoft => "Microsoft 365",
        AccountKind.Exchange => "Exchange",
        _ => CardDavProvider.ById(Settings.Provider).Name is var p && p != CardDavProvider.Other.Name ? p : "CardDAV",
    };

    public string Detail =>
        Settings.Kind == AccountKind.Local ? "Contacts kept only on this computer" : Settings.UserName;

    public string Icon => IsLocal
        ? "M3,5 L21,5 L21,16 L3,16 Z M9,20 L15,20 M12,16 L12,20"
        : "M7,18 C4.8,18 3,16.2 3,14 C3,11.9 4.6,10.2 6.7,10 C7.3,7.2 9.4,5 12.5,5 C15.5,5 18,7.4 18.3,10.3 C20.3,10.7 21.5,12.3 21.5,14.2 C21.5,16.3 19.8,18 17.7,18 Z";

    /// <summary>
    /// Setting Error also raises a change for HasError, which is computed from it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))]
    public partial string? Error { get; set; }

    [ObservableProperty]
    public partial bool IsSyncing { get; set; }

    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>
    /// Rebuilds the books from the saved data, keeping book view models
    /// of books that still exist.
    /// </summary>
    public void Reload()
    {
        // Book ids must be unique among the current books, or building this lookup throws.
        var previous = Books.ToDictionary(b => b.Info.Id);
        var rebuilt = new List<BookViewModel>();
        foreach (var info in Data.Books.OrderBy(b => b.Order))
        {
            // An existing book keeps its instance, so anything holding it stays attached; only new
            // ids get a new view model.
            if (!previous.TryGetValue(info.Id, out var book))
                book = new BookViewModel(this, info);
            // The info is replaced before the reload, since the book parses its cards from Info.
            book.Info = info;
            book.Reload();
            rebuilt.Add(book);
        }
        // The same list is refilled rather than replaced, so holders of Books see the new order.
        Books.Clear();
        Books.AddRange(rebuilt);
    }

    public override string ToString() => DisplayName;
}

/// <summary>
/// One address book under an account, with its contacts and its groups.
/// </summary>
public sealed class BookViewModel(AccountViewModel account, AddressBookInfo info)
{
    public AccountViewModel Account { get; } = account;

    public AddressBookInfo Info { get; set; } = info;

    /// <summary>
    /// The account id in "N" form is 32 hex digits without dashes, then a slash and the book id.
    /// </summary>
    public string Key => MakeKey(Account.Settings.Id, Info.Id);

    public static string MakeKey(Guid account, string book) => $"{account:N}/{book}";

    public string Name => Info.Name;

    /// <summary>The account name, followed by the book name when the
    /// account has more than this one book.</summary>
    public string FullName => Account.Books.Count > 1 ? Account.DisplayName + " – " + Info.Name : Account.DisplayName;

    public bool IsReadOnly => Info.ReadOnly;

    public bool CanEdit => !IsReadOnly;

    /// <summary>Groups need both an account that supports them and a book
    /// that can be written.</summary>
    public bool SupportsGroups => Account.Account.SupportsGroups && !IsReadOnly;

    /// <summary>Contacts in the book.</summary>
    public List<ContactItem> Contacts { get; private set; } = [];

    /// <summary>The book's groups.</summary>
    public List<ContactItem> Groups { get; private set; } = [];

    /// <summary>Bumped on every rebuild.</summary>
    public static int Changes { get; private set; }

    /// <summary>The parsed items by their stored card, so a reload parses
    /// again only cards whose text changed.</summary>
    private Dictionary<StoredCard, ContactItem> _parsed = new(ReferenceEqualityComparer.Instance);

    public void Reload()
    {
        Changes++;
        // Cards are matched by instance, not by value. A card is reused only when it is the same
        // object and its text is unchanged.
        var fresh = new Dictionary<StoredCard, ContactItem>(ReferenceEqualityComparer.Instance);
        foreach (var stored in Info.Cards)
        {
            if (_parsed.TryGetValue(stored, out var same) && same.ParsedFrom == stored.Vcf)
            {
                fresh[stored] = same;
                continue;
            }
            try
            {
                var card = VCardParser.ParseOne(stored.Vcf);
                fresh[stored] = new ContactItem(this, stored, card, ContactReader.Read(card));
            }
            catch (Exception e) when (e is VCardFormatException or FormatException or ArgumentException)
            {
                // A card that fails to parse is left out of the new map, so Find returns null for
                // it and it is tried again on the next reload.
                System.Diagnostics.Trace.WriteLine($"Skipped {stored.Href}: {e.Message}");
            }
        }
        // Replacing the map drops the items of cards no longer in the book.
        _parsed = fresh;
        Contacts = fresh.Values.Where(c => !c.IsGroup).ToList();
        Groups = fresh.Values.Where(c => c.IsGroup).ToList();
    }

    /// <summary>The live view model of a stored card, or null if gone.</summary>
    public ContactItem? Find(StoredCard stored) => _parsed.GetValueOrDefault(stored);

    /// <summary>The contacts in a group, by its normalized UIDs.</summary>
    public IEnumerable<ContactItem> Members(ContactItem group)
    {
        // Both the member list and each contact's UID go through the same normalization, so
        // differently written UIDs still match.
        var uids = group.Data.MemberUids.Select(ContactReader.NormalizeUid).ToHashSet();
        return Contacts.Where(c => uids.Contains(c.NormalizedUid));
    }

    public override string ToString() => FullName;
}

public sealed class ContactItem
{
    public ContactItem(BookViewModel book, StoredCard stored, VCardDocument card, ContactData data)
    {
        Book = book;
        Stored = stored;
        Card = card;
        Data = data;
        ParsedFrom = stored.Vcf;
        NormalizedUid = ContactReader.NormalizeUid(data.Uid);
        Display = ContactNames.Display(data, NameOrder.FirstLast);
        // The sort and name-part fields stay empty, under section "#", until Refresh runs with an
        // order.
        SortKey = string.Empty;
        Section = "#";
        NameStart = string.Empty;
        NameBold = string.Empty;
        NameEnd = string.Empty;
    }

    public BookViewModel Book { get; }

    public StoredCard Stored { get; }

    /// <summary>The parsed card itself.</summary>
    public VCardDocument Card { get; }

    public ContactData Data { get; }

    /// <summary>The text the card was parsed from, so a refresh can tell
    /// a card that changed from one that did not.</summary>
    public string ParsedFrom { get; }

    public bool IsGroup => Data.IsGroup;

    /// <summary>Whether this is the user's own contact. Set from outside.</summary>
    public bool IsMe { get; set; }

    public string NormalizedUid { get; }

    public string Key => Book.Key + "/" + Stored.Href;

    /// <summary>The contact's searchable text, built once, on first use.</summary>
    private string? _search;
    /// <summary>
    /// Built lazily and never rebuilt; Data is fixed for the item's life.
    /// </summary>
    private string SearchText => _search ??= ContactSearch.Text(Data);

    public string Display { get; private set; }

    /// <summary>The directory order key for the current sort order.
    /// Recomputed when orders change.</summary>
    public string SortKey { get; private set; }

    /// <summary>The section the contact belongs to, to match the sort order.</summary>
    public string Section { get; private set; }

    /// <summary>The text before the bold part, with its trailing separator.
    /// Empty when the name starts with the bold part.</summary>
    public string NameStart { get; private set; }

    /// <summary>The part of the name shown bold.</summary>
    public string NameBold { get; private set; }

    /// <summary>The part trailing the bold part, with its leading space.
    /// Empty when the whole name is bold.</summary>
    public string NameEnd { get; private set; }

    public string Initials => ContactNames.Initials(Data);

    public bool IsCompany => Data.IsCompany;

    /// <summary>A small copy of the photo, decoded on first use.</summary>
    public Avalonia.Media.Imaging.Bitmap? Thumbnail
    {
        get
        {
            // The flag makes a failed or missing photo a one-time attempt; later reads return the
            // cached result.
            if (_thumbnailTried) return _thumbnail;
            _thumbnailTried = true;
            var bytes = Data.Photo;
            if (bytes is null or { Length: 0 }) return null;
            try
            {
                using var raw = new MemoryStream(bytes);
                // Decoded to 72 pixels wide for the list, not kept at full size.
                _thumbnail = Avalonia.Media.Imaging.Bitmap.DecodeToWidth(raw, 72,
                    Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine($"Couldn't read the picture of {Display}: {e.Message}");
            }
            return _thumbnail;
        }
    }

    private Avalonia.Media.Imaging.Bitmap? _thumbnail;
    private bool _thumbnailTried;

    /// <summary>
    /// Reading this triggers the decode on first use.
    /// </summary>
    public bool HasThumbnail => Thumbnail is not null;

    /// <summary>Whether the contact's searchable text matches a search.</summary>
    public bool Matches(string query) => ContactSearch.Matches(SearchText, query);

    public void Refresh(NameOrder order, SortOrder sort)
    {
        Display = ContactNames.Display(Data, order);
        SortKey = ContactNames.SortKey(Data, sort);
        Section = ContactNames.Section(SortKey);
        // Reset first, so the early return below leaves the whole display name bold.
        NameStart = NameEnd = string.Empty;
        NameBold = Display;
        // Groups, companies and names without both a first and a last name
        // are shown whole in bold.
        var first = string.Join(' ', new[] { Data.FirstName, Data.MiddleName }.Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim()));
        var last = Data.LastName.Trim();
        // A company counts only when it has a non-blank company name.
        if (IsGroup || (Data.IsCompany && Data.Company.Trim().Length > 0)
            || first.Length == 0 || last.Length == 0) return;
        // For example, a suffix of "Jr." becomes " Jr." after whichever part ends the name.
        var rest = string.IsNullOrWhiteSpace(Data.Suffix) ? string.Empty : " " + Data.Suffix.Trim();
        // Bold the name the list sorts by, wherever the name order puts it.
        if (order == NameOrder.FirstLast)
        {
            // With first "Ana Maria", last "Silva", suffix "Jr." and sort by last name, this shows
            // "Ana Maria " then bold "Silva" then " Jr.".
            if (sort == SortOrder.LastName) { NameStart = first + " "; NameBold = last; NameEnd = rest; }
            else { NameBold = first; NameEnd = " " + last + rest; }
            return;
        }
        // Last-first order by last name gives bold "Silva" then ", Ana Maria Jr."; by first name
        // gives "Silva, " then bold "Ana Maria" then " Jr.".
        if (sort == SortOrder.LastName) { NameBold = last; NameEnd = ", " + first + rest; }
        else { NameStart = last + ", "; NameBold = first; NameEnd = rest; }
    }

    public override string ToString() => Display;
}
