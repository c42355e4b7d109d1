using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mail.Core;
using Mail.Services;
using MimeKit;

namespace Mail.ViewModels;

/// <summary>One message opened from the disk (File > Open). The same reading pane an opened message gets, but nothing
/// else: no list to move through.</summary>
public sealed partial class MessageFileViewModel : ObservableObject
{
    private readonly MainWindowViewModel _host;
    private readonly IUiServices _ui;
    private bool _allowRemote;

    public MessageFileViewModel(MainWindowViewModel host, IUiServices ui, MimeMessage message, string fileName)
    {
        _host = host;
        _ui = ui;
        Message = message;
        FileName = fileName;

        var from = message.From.Mailboxes.FirstOrDefault();
        FromAddress = from?.Address ?? string.Empty;
        // The display name is used only when it is non-empty, otherwise the address. With no From
        // mailbox both are empty.
        string who = from?.Name is { Length: > 0 } name ? name : FromAddress;

        Reader.Subject = message.Subject is { Length: > 0 } s ? s : "(No subject)";
        Reader.Initials = Formatting.Initials(who);
        // The avatar colour is keyed on the address when there is one, so the same sender keeps
        // the same colour whatever name they show.
        Reader.AvatarBrush = Formatting.AvatarBrush(FromAddress.Length > 0 ? FromAddress : who);
        // Loading stays set until RenderAsync calls Show or Fail.
        Reader.IsLoading = true;
    }

    /// <summary>The reading pane — subject, header line, avatar, body, attachments.</summary>
    public ReaderViewModel Reader { get; } = new();

    public MimeMessage Message { get; }
    public string FileName { get; }
    private string FromAddress { get; }

    public string Title => Message.Subject is { Length: > 0 } s ? s : FileName;

    /// <summary>Closes the window; the view sets this when it builds the viewmodel (MVVM without a cross-reference).</summary>
    public Action? Close { get; set; }

    // ---------------------------------------------------------------- render

    /// <summary>Render the message. Remote content is loaded only once it was asked for or the sender is allowed
    /// to show it.</summary>
    public async Task RenderAsync()
    {
        // Remote content is allowed either by this window's own request or by the host's
        // per-sender setting. An empty FromAddress is still passed to the host.
        var options = new RenderOptions
        {
            AllowRemoteContent = _allowRemote || _host.AllowsRemoteContentFrom(FromAddress),
            Dark = _ui.IsDarkTheme,
        };

        try
        {
            // Rendering runs on the thread pool, and ConfigureAwait(true) brings the continuation
            // back to the UI context. Reader.Show and Reader.Fail touch bound properties, so they
            // need that context.
            RenderedMessage rendered = await Task.Run(() => MessageRenderer.Render(Message, options)).ConfigureAwait(true);
            Reader.Show(Message, rendered);
        }
        catch (Exception ex)
        {
            Reader.Fail(MailErrors.Describe(ex));
        }
    }

    // ---------------------------------------------------------------- reader commands

    [RelayCommand]
    private Task LoadRemoteContent()
    {
        // The flag is never cleared, so once the user asks for remote content, every later render
        // of this window includes it, for example after a theme change.
        _allowRemote = true;
        return RenderAsync();
    }

    [RelayCommand] private Task Reply() => _host.ComposeFromFileAsync(ComposeMode.Reply, Message);
    [RelayCommand] private Task ReplyAll() => _host.ComposeFromFileAsync(ComposeMode.ReplyAll, Message);
    [RelayCommand] private Task Forward() => _host.ComposeFromFileAsync(ComposeMode.Forward, Message);

    [RelayCommand]
    private async Task OpenAttachment(AttachmentViewModel? attachment)
    {
        // A missing attachment, or one whose Source is not an AttachmentInfo, is ignored without
        // any message.
        if (attachment?.Source is not AttachmentInfo info) return;
        try { await _ui.OpenAttachmentAsync(info).ConfigureAwait(true); }
        catch (Exception ex) { await _ui.AskAsync($"Couldn't open {info.FileName}", ex.Message, "OK").ConfigureAwait(true); }
    }

    [RelayCommand]
    private async Task SaveAttachment(AttachmentViewModel? attachment)
    {
        if (attachment?.Source is not AttachmentInfo info) return;
        try { await _ui.SaveAttachmentAsync(info).ConfigureAwait(true); }
        catch (Exception ex) { await _ui.AskAsync($"Couldn't save {info.FileName}", ex.Message, "OK").ConfigureAwait(true); }
    }

    /// <summary>The pane's "Save all" — the same per-file save the single strip uses.</summary>
    [RelayCommand]
    private async Task SaveAllAttachments()
    {
        // ToList takes a snapshot, so a save that changes Reader.Attachments can't break the loop.
        // Saves run one after another, and a failed one shows its message and then the loop goes
        // on.
        foreach (AttachmentViewModel attachment in Reader.Attachments.ToList())
            await SaveAttachment(attachment).ConfigureAwait(true);
    }

    /// <summary>Links in the body; mail links compose, everything else the system browser.</summary>
    public async Task OpenLinkAsync(Uri uri)
    {
        // The scheme is compared exactly.
        if (uri.Scheme == "mailto")
            await _host.ComposeToAsync(uri).ConfigureAwait(true);
        else
            await _ui.OpenUrlAsync(uri).ConfigureAwait(true);
    }
}
