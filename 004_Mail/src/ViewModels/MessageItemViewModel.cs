/*
 * Pairs a message summary with its account and folder for display in the message list, and wraps
 * attachments for saving or opening. Read, flagged and answered state is copied into observable
 * fields at construction so the list can update them in place. Other text is derived from the
 * summary, with fallbacks for empty values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Mail.Core;

namespace Mail.ViewModels;

/// <summary>A message summary paired with its account, for the unified list.</summary>
public sealed partial class MessageItemViewModel : ObservableObject
{
    public MessageItemViewModel(MessageSummary summary, AccountViewModel account,
        MailFolder folder, bool showRecipient, bool showAccount)
    {
        Summary = summary;
        Account = account;
        Folder = folder;
        ShowRecipient = showRecipient;
        ShowAccount = showAccount;
        // Changing these properties later does not write back to Summary.
        _isRead = summary.IsRead;
        _isFlagged = summary.IsFlagged;
        _isAnswered = summary.IsAnswered;
    }

    public MessageSummary Summary { get; }
    public AccountViewModel Account { get; }
    public MailFolder Folder { get; }
    public bool ShowRecipient { get; }
    public bool ShowAccount { get; }

    /// <summary>Stable across list refreshes, so selection can be preserved.</summary>
    public string Key => $"{Summary.AccountId:N}/{Summary.FolderId}/{Summary.Id}";

    /// <summary>
    /// IsUnread is re-announced whenever IsRead changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsUnread))] private bool _isRead;
    [ObservableProperty] private bool _isFlagged;
    [ObservableProperty] private bool _isAnswered;

    public bool IsUnread => !IsRead;
    /// <summary>
    /// With ShowRecipient the row names the recipients instead of the sender. Empty values get
    /// placeholder text instead of a blank line.
    /// </summary>
    public string Sender => ShowRecipient
        ? Summary.To.Length > 0 ? "To: " + Summary.To : "No recipients"
        : Summary.Sender.Length > 0 ? Summary.Sender : "(unknown sender)";
    public string Subject => Summary.Subject.Length > 0 ? Summary.Subject : "(no subject)";
    public string Preview => Summary.Preview;
    public bool HasPreview => Summary.Preview.Length > 0;
    public bool HasAttachments => Summary.HasAttachments;
    public string AccountName => Account.DisplayName;
    public string DateText => Formatting.ListDate(Summary.Date);

    public override string ToString() =>
        $"{(IsRead ? "" : "Unread, ")}{Sender}, {Subject}, {DateText}";
}

/// <summary>An attachment ready to save or open.</summary>
public sealed class AttachmentViewModel
{
    public AttachmentViewModel(string fileName, long size, object source)
    {
        FileName = fileName;
        // A negative size leaves the text empty, so Tooltip shows only the file name.
        SizeText = size >= 0 ? Formatting.Size(size) : string.Empty;
        Source = source;
    }

    public string FileName { get; }
    public string SizeText { get; }
    public object Source { get; }
    /// <summary>
    /// For example "report.pdf (2 KB)".
    /// </summary>
    public string Tooltip => SizeText.Length > 0 ? FileName + " (" + SizeText + ")" : FileName;
}
