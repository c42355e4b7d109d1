/*
 * Backs one message editor. The constructor copies a Draft into observable fields, and the view
 * binds to them. CurrentDraft writes those fields back into the same Draft object, and
 * MessageComposer then builds a MIME message that the sending account's Mail service sends or
 * saves as a draft. A text snapshot, taken at load and again after each send, save or discard, is
 * compared with the current fields to decide whether closing must ask. Static helpers let
 * recipient boxes autocomplete only the address after the last comma or semicolon.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mail.Core;
using Mail.Services;

namespace Mail.ViewModels;

/// <summary>
/// One compose window: recipients, subject, body and attachments, with
/// send, draft and discard.
/// </summary>
public sealed partial class ComposeViewModel : ObservableObject
{
	readonly IComposeHost _host;
	readonly IUiServices _ui;
	readonly Draft _draft;
	/// <summary>
	/// Baseline for HasUnsavedChanges. It is reset after a successful send or draft save and on
	/// discard, but not after a failed attempt.
	/// </summary>
	string _savedSnapshot;

	public ComposeViewModel(IComposeHost host, IUiServices ui, IEnumerable<AccountViewModel> accounts, AccountViewModel from,
		Draft draft, ComposeMode mode)
	{
		_host = host;
		_ui = ui;
		_draft = draft;
		Mode = mode;
		Accounts = [.. accounts];
		// These assign backing fields directly, so no change notifications fire during
		// construction.
		_from = from;
		_to = draft.To;
		_cc = draft.Cc;
		_bcc = draft.Bcc;
		_subject = draft.Subject;
		_body = draft.Body;
		_showCcBcc = draft.Cc.Length > 0 || draft.Bcc.Length > 0;
		foreach (var attachment in draft.Attachments)
			Attachments.Add(new AttachmentViewModel(attachment.FileName, attachment.Size, attachment));
		// Taken after attachments are wrapped, so a freshly opened editor reports no unsaved
		// changes.
		_savedSnapshot = Snapshot();
	}

	public ComposeMode Mode { get; }

	/// <summary>Closes the compose window this view model drives.</summary>
	public Action Close { get; set; }

	[ObservableProperty]
	AccountViewModel _from;

	[ObservableProperty]
	string _to;

	[ObservableProperty]
	string _cc;

	[ObservableProperty]
	string _bcc;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(WindowTitle))]
	string _subject;

	[ObservableProperty]
	string _body;

	[ObservableProperty]
	bool _showCcBcc;

	[ObservableProperty]
	[NotifyCanExecuteChangedFor(nameof(SendCommand), nameof(SaveDraftCommand))]
	bool _isWorking;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasError))]
	string _error;

	public ObservableCollection<AttachmentViewModel> Attachments { get; } = new();

	public IReadOnlyList<AccountViewModel> Accounts { get; }

	public bool HasManyAccounts => Accounts.Count > 1;

	public bool HasError => !string.IsNullOrEmpty(Error);

	public string WindowTitle => Subject.Trim().Length > 0 ? Subject.Trim() : "New Message";

	public bool CaretAtStart => Mode != ComposeMode.Draft;

	public IReadOnlyList<string> RecentAddresses => _host.RecentAddresses;

	[RelayCommand]
	void ToggleCcBcc() => ShowCcBcc = !ShowCcBcc;

	[RelayCommand]
	async Task Attach()
	{
		foreach (var path in await _ui.PickFilesAsync())
		{
			// A file that no longer exists gets size -1 instead of throwing; AddFiles skips such
			// paths instead.
			var info = new FileInfo(path);
			Attachments.Add(new AttachmentViewModel(
				info.Name,
				info.Exists ? info.Length : -1,
				new OutgoingAttachment(info.Name, path, size: info.Exists ? info.Length : -1)));
		}
	}

	/// <summary>Attach files that were dropped onto the window.</summary>
	public void AddFiles(IEnumerable<string> paths)
	{
		foreach (var path in paths.Where(File.Exists))
		{
			var info = new FileInfo(path);
			Attachments.Add(new AttachmentViewModel(
				info.Name, info.Length, new OutgoingAttachment(info.Name, path, size: info.Length)));
		}
	}

	[RelayCommand]
	void RemoveAttachment(AttachmentViewModel attachment)
	{
		if (attachment != null)
			Attachments.Remove(attachment);
	}

	bool CanAct => !IsWorking;

	/// <summary>
	/// Overwrites the shared Draft in place and rebuilds its attachment list; each attachment's
	/// Source must be an OutgoingAttachment or the cast throws.
	/// </summary>
	Draft CurrentDraft()
	{
		_draft.To = To;
		_draft.Cc = Cc;
		_draft.Bcc = Bcc;
		_draft.Subject = Subject;
		_draft.Body = Body;
		_draft.Attachments.Clear();
		_draft.Attachments.AddRange(Attachments.Select(a => (OutgoingAttachment)a.Source));
		return _draft;
	}

	[RelayCommand(CanExecute = nameof(CanAct))]
	async Task Send()
	{
		Error = null;
		var draft = CurrentDraft();
		MimeKit.MimeMessage message;
		try
		{
			// Only AppException and IOException from building are shown in Error, and they end the
			// send before IsWorking is set.
			message = MessageComposer.Build(draft, From.Settings, requireRecipients: true);
		}
		catch (Exception e) when (e is IxvaRen.AppException or IOException)
		{
			Error = e.Message;
			return;
		}
		// Any answer other than "Send", including a dismissed dialog, cancels.
		if (string.IsNullOrEmpty(message.Subject) &&
			await _ui.AskAsync("Send without a subject?", "This message has no subject.",
				"Send", "Cancel") != "Send")
			return;
		IsWorking = true;
		try
		{
			await From.Mail.SendAsync(message);
			// Reset before Close so the closing path sees no unsaved changes; OnSentAsync runs
			// after the close request, and its failures still land in Error.
			_savedSnapshot = Snapshot();
			Close?.Invoke();
			await _host.OnSentAsync(From, draft, message);
		}
		catch (Exception e)
		{
			Error = MailErrors.Describe(e);
		}
		finally
		{
			IsWorking = false;
		}
	}

	[RelayCommand(CanExecute = nameof(CanAct))]
	async Task SaveDraft() => await SaveDraftAsync();

	/// <summary>
	/// The result lets ConfirmCloseAsync keep the window open when saving fails.
	/// </summary>
	async Task<bool> SaveDraftAsync()
	{
		Error = null;
		IsWorking = true;
		try
		{
			var draft = CurrentDraft();
			var message = MessageComposer.Build(draft, From.Settings, requireRecipients: false);
			// Passes the previous DraftId and stores the returned one, so later saves carry the
			// latest id.
			draft.DraftId = await From.Mail.SaveDraftAsync(message, draft.DraftId);
			_savedSnapshot = Snapshot();
			await _host.OnDraftSavedAsync(From);
			return true;
		}
		catch (Exception e)
		{
			Error = MailErrors.Describe(e);
			return false;
		}
		finally
		{
			IsWorking = false;
		}
	}

	[RelayCommand]
	void Discard()
	{
		// Marks the contents as saved so ConfirmCloseAsync then returns true without asking.
		_savedSnapshot = Snapshot();
		Close?.Invoke();
	}

	/// <summary>
	/// From and attachment paths or sizes are not included, so changing only those does not count
	/// as unsaved.
	/// </summary>
	string Snapshot() => string.Join(
		"\u0001",
		To, Cc, Bcc, Subject, Body,
		string.Join("|", Attachments.Select(a => a.FileName)));

	public bool HasUnsavedChanges => Snapshot() != _savedSnapshot;

	/// <summary>
	/// Close requests confirm when there is something to lose.
	/// </summary>
	public async Task<bool> ConfirmCloseAsync()
	{
		if (!HasUnsavedChanges)
			return true;
		var answer = await _ui.AskAsync(
			"Save this message as a draft?", "You can finish it later from the Drafts mailbox.",
			"Save Draft", "Don't Save", "Cancel");
		// True lets the window close; Cancel, a dismissed dialog or a failed save return false.
		switch (answer)
		{
			case "Save Draft":
				return await SaveDraftAsync();
			case "Don't Save":
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Hooks the recipient boxes' "does this suggestion match the text" test: an address box
	/// suggests from the single address being typed, not the whole field, and matches it
	/// wherever it appears rather than at the start.
	/// </summary>
	public static bool MatchesLastAddress(string search, object item)
	{
		var token = LastToken(search);
		return token.Length > 0 && item is string suggestion &&
			suggestion.Contains(token, StringComparison.CurrentCultureIgnoreCase);
	}

	/// <summary>
	/// Replaces the address being typed with the suggestion the person chose, keeping the
	/// addresses before it and starting the next one.
	/// </summary>
	public static string ReplaceLastAddress(string text, string chosen)
	{
		text ??= "";
		var separator = text.LastIndexOfAny([',', ';']);
		var head = separator >= 0 ? text[..(separator + 1)] + " " : "";
		return head + chosen + ", ";
	}

	static string LastToken(string text)
	{
		text ??= "";
		var separator = text.LastIndexOfAny([',', ';']);
		return (separator >= 0 ? text[(separator + 1)..] : text).Trim();
	}
}
