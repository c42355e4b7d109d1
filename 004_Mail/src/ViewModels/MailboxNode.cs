/*
 * One row in the mailbox list, either an account header or a selectable mailbox. It has an
 * observable unread count, label and error, and the display properties that depend on them are
 * re-announced when they change.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using Mail.Core;

namespace Mail.ViewModels;

/// <summary>One row of the mailbox list: an unified folder or an account's folder.</summary>
public sealed partial class MailboxNode : ObservableObject
{
    public MailboxNode(MailboxKind kind, string key, string label, string icon,
        AccountViewModel? account = null, MailFolder? folder = null, int depth = 0)
    {
        Kind = kind;
        Key = key;
        _label = label;
        Icon = icon;
        Account = account;
        Folder = folder;
        Depth = depth;
    }

    public MailboxKind Kind { get; }
    public string Key { get; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Badge), nameof(HasBadge))]
    private int _unread;
    [ObservableProperty] private string _label;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string? _error;
    public string Icon { get; }
    public AccountViewModel? Account { get; }
    public MailFolder? Folder { get; set; }
    public int Depth { get; }

    public bool IsHeader => Kind == MailboxKind.AccountHeader;
    public bool IsMailbox => !IsHeader;
    /// <summary>
    /// Each depth level indents 14 units, so depth 2 starts 28 from the left.
    /// </summary>
    public Thickness Indent => new(Depth * 14, 0, 0, 0);
    public bool HasError => !string.IsNullOrEmpty(Error);
    /// <summary>
    /// Counts above 999 are capped, so 1200 shows "999+".
    /// </summary>
    public string Badge => Unread > 999 ? "999+" : Unread.ToString(System.Globalization.CultureInfo.CurrentCulture);
    /// <summary>
    /// Headers never show a badge, whatever their unread count.
    /// </summary>
    public bool HasBadge => Unread > 0 && !IsHeader;

    /// <summary>
    /// Gives "Inbox, 3 unread" when a badge shows, and just the label otherwise.
    /// </summary>
    public override string ToString() =>
        HasBadge ? $"{Label}, {Badge} unread" : Label;
}
