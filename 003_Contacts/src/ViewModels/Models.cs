namespace Contacts.ViewModels;

/// <summary>
/// One row of the sidebar: a header, an address book, one of its groups,
/// or a saved search.
/// </summary>
public sealed partial class SourceItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>
    /// The key of the row that stands for all contacts.
    /// </summary>
    public const string AllKey = "all";

    public required SourceKind Kind { get; init; }

    public required string Key { get; init; }

    /// <summary>
    /// The generator builds a Title property from this field that raises change notifications.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _title = string.Empty;

    public AccountViewModel? Account { get; init; }

    public BookViewModel? Book { get; init; }

    public ContactItem? Group { get; init; }

    public Contacts.Core.SmartGroupDefinition? SmartGroup { get; init; }

    /// <summary>
    /// Kept as text, so the row shows the count as already formatted.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _count = string.Empty;

    /// <summary>Header rows are not selectable.</summary>
    public bool IsHeader => Kind == SourceKind.Header;

    /// <summary>
    /// IsRow and IsSelectable are both the negation of IsHeader.
    /// </summary>
    public bool IsRow => Kind != SourceKind.Header;

    public bool IsSelectable => Kind != SourceKind.Header;

    public bool IsGroupRow => Kind == SourceKind.Group;

    /// <summary>The one-line glyph before the title, by what the row is:
    /// an address book, one of its labels grouping contacts, or a saved search.</summary>
    public string Icon => Kind switch
    {
        SourceKind.Group => "M9,5 A3.5,3.5 0 1 1 8.99,5 Z M3,19.5 C3,16.5 5.7,14 9,14 C12.3,14 15,16.5 15,19.5 M16,5.2 A3.2,3.2 0 0 1 16,11.4 M17.5,14.2 C19.6,14.8 21,16.9 21,19.5",
        SourceKind.SmartGroup => "M4,5 H20 L14,12.5 V18 L10,20 V12.5 Z",
        _ => "M5,4 L17,4 C18.1,4 19,4.9 19,6 L19,18 C19,19.1 18.1,20 17,20 L5,20 Z M5,4 L5,20 M21,7 L19,7 M21,12 L19,12 M21,17 L19,17 M12,8.5 A2.3,2.3 0 1 1 11.99,8.5 Z M8.3,16.5 C8.3,14.6 10,13.3 12,13.3 C14,13.3 15.7,14.6 15.7,16.5",
    };

    /// <summary>Group rows are set off under their address book.</summary>
    public Avalonia.Thickness Indent => Kind == SourceKind.Group
        ? new Avalonia.Thickness(16, 0, 0, 0) : new Avalonia.Thickness(0);

    /// <summary>Whether the row can carry a sync indicator: an account's
    /// own header.</summary>
    public bool ShowsSyncing => IsHeader && Account is not null;

    public override string ToString() => Title;
}

/// <summary>
/// One row of a contact list: either a section letter or a contact.
/// </summary>
public sealed class ContactRow
{
    /// <summary>
    /// Set for a section header row, left null for a contact row.
    /// </summary>
    public string? Letter { get; init; }

    public ContactItem? Item { get; init; }

    public bool IsHeader => Letter is not null;

    public bool IsItem => Item is not null;

    /// <summary>
    /// A row with a letter shows the letter first; a row with neither letter nor item shows empty
    /// text.
    /// </summary>
    public override string ToString() => Letter ?? Item?.Display ?? string.Empty;
}
