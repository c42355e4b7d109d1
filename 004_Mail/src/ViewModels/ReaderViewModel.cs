using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Mail.Core;
using MimeKit;

namespace Mail.ViewModels;

/// <summary>
/// What the reading pane shows for the selected message: a loading state, the
/// rendered html (or an error), and a little metadata.
/// </summary>
public sealed partial class ReaderViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMessage), nameof(ShowPlaceholder))]
    private MessageItemViewModel? _item;
    [ObservableProperty]
    private MimeMessage? _message;
    /// <summary>True while the message is being fetched and rendered. Hides the placeholder meanwhile.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPlaceholder))]
    private bool _isLoading;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;
    [ObservableProperty]
    private string? _html;
    [ObservableProperty]
    private bool _hasBlockedContent;
    // Number of messages currently selected in the list (0 when the reader was cleared
    // e.g. on folder switch). Drives the placeholder text below.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPlaceholder), nameof(PlaceholderText))]
    private int _selectionCount;
    [ObservableProperty]
    private string _subject = string.Empty;
    [ObservableProperty]
    private string _fromName = string.Empty;
    [ObservableProperty]
    private string _fromAddress = string.Empty;
    [ObservableProperty]
    private string _toLine = string.Empty;
    [ObservableProperty]
    private string _ccLine = string.Empty;
    [ObservableProperty]
    private string _dateText = string.Empty;
    [ObservableProperty]
    private string _initials = string.Empty;
    [ObservableProperty]
    private IBrush _avatarBrush = Brushes.Gray;
    partial void OnCcLineChanged(string value) => OnPropertyChanged(nameof(HasCc));

    public ObservableCollection<AttachmentViewModel> Attachments { get; } = new();
    public bool HasMessage => Item is not null;
    public bool HasError => !string.IsNullOrEmpty(Error);
    public bool HasCc => CcLine.Length > 0;
    public bool HasAttachments => Attachments.Count > 0;
    public bool ShowPlaceholder => Item is null && !IsLoading;
    public string PlaceholderText => SelectionCount <= 1
        ? "No message selected"
        : $"{SelectionCount} messages selected";
    /// <summary>
    /// Starts a display: shows the header fields taken from the summary with a spinner,
    /// and no html yet. Once the message is loaded, Show replaces these with the real headers.
    /// 
    /// Any html body of a previously shown message is cleared.
    /// </summary>
    public void Begin(MessageItemViewModel item)
    {
        Item = item;
        Message = null;
        Error = null;
        HasBlockedContent = false;
        Attachments.Clear();
        // Clearing the collection raises no change for HasAttachments, so it is signalled by hand
        // to hide the attachment strip.
        OnPropertyChanged(nameof(HasAttachments));

        MessageSummary s = item.Summary;
        Subject = item.Subject;
        // With no display name the address takes the name slot and the address line stays empty,
        // so the address never shows twice.
        FromName = s.FromName.Length > 0 ? s.FromName : s.FromAddress;
        FromAddress = s.FromName.Length > 0 ? s.FromAddress : string.Empty;
        ToLine = s.To.Length > 0 ? "To: " + s.To : string.Empty;
        CcLine = string.Empty;
        DateText = Formatting.FullDate(s.Date);
        Initials = Formatting.Initials(FromName);
        // The colour is keyed on the address when there is one, so the same sender keeps the same
        // avatar whatever the name says.
        AvatarBrush = Formatting.AvatarBrush(s.FromAddress.Length > 0 ? s.FromAddress : FromName);

        // Html is cleared before IsLoading turns on, so the spinner never sits over the previous
        // message's body.
        Html = null;
        IsLoading = true;
    }
    // Shows the rendered message, overriding whatever Begin put in the header fields
    // with what the parsed message actually says.
    public void Show(MimeMessage message, RenderedMessage rendered)
    {
        Message = message;

        MailboxAddress? from =  message.From.Mailboxes.FirstOrDefault();
        if (from is not null)
        {
            FromName = from.Name is { Length: > 0 } ? from.Name : from.Address;
            FromAddress = from.Name is { Length: > 0 } ? from.Address : string.Empty;
        }
        
        if (message.Subject is { Length: > 0 } subject)
        {
            Subject = subject;
        }
        // A parsed message with no To recipients keeps the summary's line rather than blanking it.
        ToLine = message.To.Count > 0 ? "To: " + MessageComposer.Format(message.To) : ToLine;
        CcLine = message.Cc.Count > 0 ? "Cc: " + MessageComposer.Format(message.Cc) : string.Empty;
        
        // MinValue means the message had no usable date, so the summary date from Begin is kept.
        if (message.Date != DateTimeOffset.MinValue)
        {
            DateText = Formatting.FullDate(message.Date);
        }
        
        Attachments.Clear();
        foreach (AttachmentInfo attachment in rendered.Attachments)
        {
            Attachments.Add(new AttachmentViewModel(attachment.FileName, attachment.Size, attachment));
        }
        // Adding items raises no change for HasAttachments either, so it is signalled once after
        // the loop.
        OnPropertyChanged(nameof(HasAttachments));
        
        HasBlockedContent = rendered.HasBlockedContent;
        Html = rendered.Html;
        // Loading ends last, after every field is set, so the view never shows a half-filled
        // message.
        IsLoading = false;
    }
    public void Fail(string error)
    {
        // Item is left set, so the header from Begin stays visible above the error.
        Error = error;
        IsLoading = false;
    }
    // Back to the placeholder (folder switch, selection cleared).
    public void Clear(int selectionCount = 0)
    {
        Item = null;
        Message = null;
        Html = null;
        Error = null;
        IsLoading = false;
        HasBlockedContent = false;
        Attachments.Clear();
        OnPropertyChanged(nameof(HasAttachments));
        // A count of 0 or 1 shows "No message selected"; 3 shows "3 messages selected".
        SelectionCount = selectionCount;
    }
}
