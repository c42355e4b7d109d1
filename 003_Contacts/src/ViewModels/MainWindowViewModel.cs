using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Contacts.Core;
using Contacts.Core.Accounts;
using Contacts.Services;
using IxvaRen;
using IxvaRen.UI;
using IxvaRen.Updates;

namespace Contacts.ViewModels;

/// <summary>
/// The app's brain: books by account, the group list, the card being looked at or
/// edited, search, add/edit/delete, and sync in the background.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
	private readonly AppDataStore _store;
	private readonly AppState _state;
	private readonly ContactAccountFactory _factory;
	private readonly IUiServices _ui;
	private readonly DispatcherTimer _syncTimer, _midnightTimer;

	[ObservableProperty] [NotifyPropertyChangedFor(nameof(ListMargin))] private bool _isNavCollapsed;
	[ObservableProperty] private bool _statusIsError;
	[ObservableProperty] private bool _isBusy;
	[ObservableProperty] private SourceItem? _selectedSource;

	/// <summary>
	/// _revertingSource is true between Revert and its posted reset, and _rebuildingSources is true
	/// while RebuildSources refills the sidebar; both mark selection changes the code makes itself,
	/// not choices by the user.
	/// </summary>
	private bool _revertingSource, _rebuildingSources;

	[ObservableProperty] [NotifyPropertyChangedFor(nameof(HasCard), nameof(IsMultipleSelection), nameof(NothingSelected))] private ContactCardViewModel? _card;

	private bool _syncing;

	public const double CompactWidth = 720;

	[ObservableProperty] [NotifyPropertyChangedFor(
		nameof(ShowsNav), nameof(ShowsList), nameof(ShowsCardPane), nameof(ShowsBack)
		, nameof(ShowsSearch), nameof(ListMargin), nameof(CardMargin)
	)] private bool _isCompact;

	private Dictionary<SmartGroupDefinition, List<ContactItem>>? _smartResults;
	/// <summary>
	/// Identifies the inputs _smartResults was computed from, ending in the date, so a new day
	/// alone is enough to make the cached smart members stale.
	/// </summary>
	private (int, int, int, DateOnly) _smartResultsFor;
	private int _smartGroupsVersion;

	private const int UndoLimit = 50;
	private bool _undoing;

	public ObservableCollection<AccountViewModel> Accounts { get; } = [];

	[ObservableProperty] private string _statusText = string.Empty;

	public ObservableCollection<SourceItem> Sources { get; } = [];

	[ObservableProperty] private IReadOnlyList<ContactRow> _rows = Array.Empty<ContactRow>();
	[ObservableProperty] private string _listSummary = string.Empty;

	public IReadOnlyList<ContactItem> SelectedContacts { get; private set; } = Array.Empty<ContactItem>();

	[ObservableProperty] [NotifyPropertyChangedFor(nameof(IsSearching))] private string _searchText = string.Empty;

	[ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowsNav), nameof(ShowsList), nameof(ShowsCardPane), nameof(ShowsBack), nameof(ShowsSearch), nameof(BackLabel))] private CompactPage _page = CompactPage.List;

	private readonly SemaphoreSlim _opening = new(1, 1);

	public MainWindowViewModel(AppDataStore store, ContactAccountFactory factory, IUiServices ui,
		UpdateService? updates = null, Action? close = null)
	{
		_store = store;
		_factory = factory;
		_ui = ui;
		_state = store.Load();
		// Without an update service passed in, one is built with version "0.0.0"; close defaults
		// to doing nothing.
		Updates = new AppUpdates(updates ?? new UpdateService(ContactsApp.Updates, "0.0.0"),
			ContactsApp.Updates, () => _state.CheckForUpdates, value =>
			{
				_state.CheckForUpdates = value;
				SaveNow();
			},
			(title, message, buttons) => _ui.AskAsync(title, message, buttons), text => Status(text), close ?? (() => { }));
		Updates.Start();
		_isNavCollapsed = _state.NavCollapsed;
		foreach (AccountSettings account in _state.Accounts)
			AddAccountViewModel(account);

		_syncTimer = new DispatcherTimer();
		_syncTimer.Tick += async (_, _) => await SyncAllAsync();
		ApplySyncInterval();

		// "Today" changes at midnight, and a smart group is just today read strictly,
		// so whether a contact belongs can quietly flip with no edit anywhere: a
		// one-time event comes and goes, and a month-aware rule doesn't include the
		// 31st in February. Midnight recomputes, or the list would be wrong until far
		// too late to be obvious.
		//
		_midnightTimer = new DispatcherTimer();
		_midnightTimer.Tick += (_, _) => NewDay();
		ScheduleMidnight();

		RebuildSources();
		// The saved selection is used only if it still exists and can be selected, for example not
		// a header; otherwise the first entry is used.
		SelectedSource = Sources.FirstOrDefault(s => s.Key == _state.SelectedSource && s.IsSelectable)
			?? Sources.FirstOrDefault();
		RebuildList(true, true);
	}

	public AppState State => _state;

	public NameOrder NameOrder => _state.NameOrder;

	public SortOrder SortOrder => _state.SortOrder;

	public async Task StartAsync() => await SyncAllAsync();

	public void SaveNow()
	{
		_state.NavCollapsed = IsNavCollapsed;
		_state.SelectedSource = SelectedSource?.Key;
		// Only IO and access errors are swallowed; any other exception still reaches the caller.
		try { _store.Save(_state); }
		catch (Exception error) when (error is IOException or UnauthorizedAccessException)
		{
			// Losing the saved layout isn't worth stopping the app for.
			//
			Trace.WriteLine("Couldn't save settings: " + error.Message);
		}
	}

	public void Shutdown()
	{
		_syncTimer.Stop();
		_midnightTimer.Stop();
		SaveNow();
	}

	public void ApplySyncInterval()
	{
		_syncTimer.Stop();
		// An interval of zero or less leaves automatic sync off; the timer is stopped in either
		// case so an old interval can't keep running.
		if (_state.SyncIntervalMinutes > 0)
		{
			_syncTimer.Interval = TimeSpan.FromMinutes(_state.SyncIntervalMinutes);
			_syncTimer.Start();
		}
	}

	/// <summary>
	/// Tomorrow begins at the moment Today does, so the tick lands just after it
	/// rather than exactly on it: close enough to be prompt, and free of the
	/// question of whether midnight itself ticks "today" or "tomorrow".
	/// </summary>
	private void ScheduleMidnight()
	{
		_midnightTimer.Stop();
		// Aims one second past the coming midnight; the interval is measured from now, so a tick
		// that fires late still reschedules from the real clock. Example: at 23:59:30 the interval
		// is 31 seconds.
		_midnightTimer.Interval = DateTime.Today.AddDays(1).AddSeconds(1) - DateTime.Now;
		_midnightTimer.Start();
	}

	private void NewDay()
	{
		// Rescheduled before anything else so the next day still gets its tick even if a rebuild
		// below throws.
		ScheduleMidnight();
		if (_state.SmartGroups.Count > 0)
		{
			RebuildSources();
			// Don't pull the list out from under an open editor.
			//
			if (Card?.IsEditing != true)
				RebuildList();
		}
		// Facts shown rather than stored are stale too: a card on screen is
		// redrawn so it reads against the new day.
		//
		if (Card is { IsEditing: false })
			Card.RefreshDisplay();
	}

	public void SettingsChanged()
	{
		SaveNow();
		RebuildSources();
		RebuildList();
		Card?.RefreshDisplay();
	}

	/// <summary>
	/// The list's spacing depends on the compact layout and on whether the nav is collapsed.
	/// </summary>
	public Thickness ListMargin => IsCompact
		? new Thickness(8)
		: IsNavCollapsed ? new Thickness(12) : new Thickness(0, 12, 12, 12);

	[RelayCommand]
	private void ToggleNav()
	{
		IsNavCollapsed = !IsNavCollapsed;
		SaveNow();
	}

	public AppUpdates Updates { get; }

	private void Status(string text, bool error = false)
	{
		StatusText = text;
		StatusIsError = error;
	}

	/// <summary>
	/// Put the highlight back after a change the user declined, once the current
	/// update of the selection has finished.
	/// </summary>
	private void Revert(SourceItem? to)
	{
		_revertingSource = true;
		// Posted rather than set directly so the highlight is restored after the current selection
		// change has finished, not in the middle of it.
		Dispatcher.UIThread.Post(() =>
		{
			SelectedSource = to;
			_revertingSource = false;
		});
	}

	/// <summary>
	/// Asks about leaving an unsaved editor first, then clears the card, rebuilds the
	/// list, and saves the selection - or reverts if the choice is declined.
	/// </summary>
	private async Task ChangeSourceAfterAskingAsync(SourceItem? oldValue, SourceItem newValue)
	{
		if (!await ConfirmLeaveCardAsync())
		{
			Revert(oldValue);
			return;
		}
		CloseCard();
		RebuildList(true, true);

		SaveNow();
		OnPropertyChanged(nameof(ListTitle));
	}

	public string WhyCantChangeBook(BookViewModel book, bool delete)
	{
		// Deleting the last book of an account is refused here, before the account is asked
		// anything.
		if (delete && book.Account.Books.Count <= 1) return "This is the account's only address book.";

		return book.Account.Account.CheckCanChangeBook(book.Info, delete);
	}

	[RelayCommand]
	private Task NewAddressBook()
	{
		// Uses the selected source's account when it allows new books, then the local account,
		// then the first one. Accounts.First() throws if there are no accounts.
		var account = SelectedSource?.Account is { } from
			&& from.Account.CheckCanCreateBooks() is null
			? from
			: Accounts.FirstOrDefault(account => account.IsLocal) ?? Accounts.First();
		return NewBookAsync(account);
	}

	public async Task NewBookAsync(AccountViewModel account)
	{
		if (account.Account.CheckCanCreateBooks() is { } why)
		{
			await _ui.AskAsync("Can't make an address book here", why, ["OK"]);
			return;
		}

		string? name = (await _ui.PromptAsync("New Address Book", "The address book goes in " + account.DisplayName + ".", "Untitled Address Book", "Create"))?.Trim();
		// A blank or cancelled prompt (null after the trim) ends here without making anything.
		if (string.IsNullOrEmpty(name) || !await NameIsFreeAsync(account, name)) return;

		IsBusy = true;
		AddressBookInfo? made = null;
		try
		{
			// Each account's Gate allows one change to its book data at a time, so this can't
			// overlap a sync of the same account; it is always released in the finally below.
			await account.Gate.WaitAsync();
			try
			{
				made = await account.Account.CreateBookAsync(name, CancellationToken.None);
				// New books are never defaults.
				//
				made.IsDefault = false;
				// The new book sorts after every existing one. Example: existing orders 0, 1 and 4
				// give 5; an account with no books gives 0.
				made.Order = account.Data.Books.Count == 0 ? 0 : account.Data.Books.Max(book => book.Order) + 1;
				account.Data.Books.Add(made);
				SaveAccount(account);
				account.Reload();
			}
			finally { account.Gate.Release(); }
			Status("Made the address book “" + name + "”.");
		}
		catch (AppException error) { await _ui.AskAsync("Couldn't make the address book", error.Message, ["OK"]); }
		finally { IsBusy = false; }
		// made stays null when creation failed, so the sidebar is left alone and nothing is
		// selected.
		if (made is null) return;

		RebuildSources();
		// The new book is found by its info object, since its key is only known once the sources
		// are rebuilt.
		if (Sources.FirstOrDefault(source => source.Kind == SourceKind.Book && source.Book?.Info == made) is { } source)
			SelectedSource = source;
	}

	public async Task RenameBookAsync(BookViewModel book)
	{
		if (WhyCantChangeBook(book, delete: false) is { } why)
		{
			await _ui.AskAsync("Can't rename this address book", why, ["OK"]);
			return;
		}
		string? name = (await _ui.PromptAsync("Rename Address Book", "Enter a new name for the address book.", book.Name, "Rename"))?.Trim();
		// An unchanged name ends here too, so the account isn't asked to rename a book to its own
		// name.
		if (string.IsNullOrEmpty(name) || name == book.Name || !await NameIsFreeAsync(book.Account, name, except: book)) return;

		AccountViewModel account = book.Account;
		IsBusy = true;
		try
		{
			await account.Gate.WaitAsync();
			try
			{
				await account.Account.RenameBookAsync(book.Info, name, CancellationToken.None);
				book.Info.Name = name;
				SaveAccount(account);
				account.Reload();
			}
			finally { account.Gate.Release(); }
			Status("Renamed the address book “" + name + "”.");
		}
		catch (AppException error) { await _ui.AskAsync("Couldn't rename the address book", error.Message, ["OK"]); }
		finally { IsBusy = false; }
		RebuildSources();
		Card?.RefreshDisplay();
	}

	public async Task DeleteBookAsync(BookViewModel book)
	{
		string? why = WhyCantChangeBook(book, delete: true);
		if (why is not null)
		{
			await _ui.AskAsync("Can't delete this address book", why, ["OK"]);
			return;
		}

		AccountViewModel account = book.Account;
		var count = book.Contacts.Count;
		var groups = book.Groups.Count;
		string? what = string.Join(" and ", new[]
		{
			count > 0 ? Fmt.Count(count, "card", "cards") : null, groups > 0 ? Fmt.Count(groups, "group", "groups") : null,
		}.OfType<string>());
		string gone = account.IsLocal ? string.Empty : " from " + account.DisplayName + " and your other devices";
		// Example: 3 cards and 1 group read "3 cards and 1 group"; with neither, what is empty and
		// the book is called empty.
		string detail = what.Length == 0
			? "It's empty."
			: $"The {what} in it will be deleted too{gone}. This can't be undone"
				+ (account.Settings.Kind == AccountKind.Exchange ? " here (Exchange keeps the folder in Deleted Items)." : ".");
		if (await _ui.AskAsync("Delete the address book “" + book.Name + "”?", detail, ["Delete", "Cancel"]) != "Delete") return;
		// Asked after the delete confirmation, so declining to leave the editor cancels the delete
		// with nothing changed.
		if (!await ConfirmLeaveCardAsync()) return;
		// Whichever open contact it held has to stop being it before it stops existing, so the card can't be saved or moved again after.
		//
		if (Card?.Book == book || Card?.IsEditing == true) Card = null;
		IsBusy = true;
		bool deleted = false;
		try
		{
			await account.Gate.WaitAsync();
			try
			{
				await account.Account.DeleteBookAsync(book.Info, CancellationToken.None);
				account.Data.Books.Remove(book.Info);
				// Deleting the default book passes that role on to the first remaining one.
				//
				if (book.Info.IsDefault && account.Data.Books.Count > 0 && !account.Data.Books.Any(each => each.IsDefault))
				{
					account.Data.Books.OrderBy(each => each.Order).First().IsDefault = true;
				}
				SaveAccount(account);
				account.Reload();
				deleted = true;
			}
			finally { account.Gate.Release(); }
			Status("Deleted the address book “" + book.Name + "”.");
		}
		catch (AppException error) { await _ui.AskAsync("Couldn't delete the address book", error.Message, ["OK"]); }
		finally { IsBusy = false; }
		if (!deleted) return;

		// The app-wide default book is forgotten when it was the one deleted, and saved right away
		// so a restart doesn't look for it.
		if (_state.DefaultBook == book.Key)
		{
			_state.DefaultBook = null;
			SaveNow();
		}
		// Undo has to forget the book's cards rather than bring them back under a book that no longer exists.
		//
		_undo.RemoveAll(step => step.Changes.Any(change => change.BookKey == book.Key));
		_redo.RemoveAll(step => step.Changes.Any(change => change.BookKey == book.Key));
		NotifyUndo();
		// Selected contacts from the deleted book are removed before the list rebuild, so the
		// selection doesn't refer to cards that are gone.
		SelectedContacts = SelectedContacts.Where(contact => contact.Book != book).ToList();
		RebuildSources();
		RebuildList(true, true);
		NotifySelection();
	}

	private async Task<bool> NameIsFreeAsync(AccountViewModel account, string name, BookViewModel? except = null)
	{
		// Names are compared ignoring case in the current culture. When renaming, the book itself
		// is skipped so a change of case only is allowed.
		if (!account.Books.Any(book => book != except && string.Equals(book.Name, name, StringComparison.CurrentCultureIgnoreCase))) return true;

		await _ui.AskAsync("Choose another name", account.DisplayName + " already has an address book called “" + name + "”.", ["OK"]);
		return false;
	}

	/// <summary>
	/// Rebuilds the sidebar: an "All Contacts" entry, then per account a header,
	/// its books, and the groups they contain. Keeps the current selection.
	/// </summary>
	public void RebuildSources()
	{
		string? selected = SelectedSource?.Key;
		var sources = new List<SourceItem>
		{
			new() { Kind = SourceKind.All, Key = SourceItem.AllKey, Title = "All Contacts", Count = CountText(AllContacts().Count()) },
		};
		foreach (AccountViewModel account in Accounts)
		{
			// An account with no books is left out unless it has an error or is syncing, so a
			// failing or loading account still gets a header.
			if (account.Books.Count == 0 && !account.HasError && !account.IsSyncing) continue;

			sources.Add(new SourceItem
			{
				Kind = SourceKind.Header, Key = "header/" + account.Settings.Id.ToString("N"), Account = account, Title = account.DisplayName,
			});
			foreach (BookViewModel book in account.Books)
			{
				// With a single book, the book entry stands for the whole account and takes the
				// account's name.
				string name = account.Books.Count == 1 ? "All " + account.DisplayName : book.Name;

				sources.Add(new SourceItem { Kind = SourceKind.Book, Key = book.Key, Account = account, Book = book, Title = name, Count = CountText(book.Contacts.Count) });
				// Each group is refreshed first so that its display name, used for the sort,
				// follows the current name and sort order.
				foreach (ContactItem group in book.Groups.Select(group => { group.Refresh(NameOrder, SortOrder); return group; }).OrderBy(group => group.Display, StringComparer.CurrentCultureIgnoreCase))
					sources.Add(new SourceItem
					{
						Kind = SourceKind.Group, Key = group.Key, Account = account, Book = book, Group = group,
						Title = group.Display, Count = CountText(book.Members(group).Count()),
					});
			}
		}
		if (_state.SmartGroups.Count > 0)
		{
			sources.Add(new SourceItem { Kind = SourceKind.Header, Key = "header/smart", Title = "Smart Groups" });
			foreach (SmartGroupDefinition smart in _state.SmartGroups)
				sources.Add(new SourceItem
				{
					Kind = SourceKind.SmartGroup, Key = SmartKey(smart), SmartGroup = smart,
					Title = smart.Name, Count = CountText(SmartMembers(smart).Count),
				});
		}
		// Clearing Sources drops the selection, and re-adding items changes it; the flag is set
		// for all of it so those changes aren't taken as the user picking a source.
		_rebuildingSources = true;
		try
		{
			Sources.Clear();
			foreach (SourceItem source in sources) Sources.Add(source);

			// Falls back to the first entry, "All Contacts", which is always present, so the
			// sidebar never ends up with nothing selected after a rebuild.
			SelectedSource = sources.FirstOrDefault(s => s.Key == selected) ?? sources[0];
		}
		finally { _rebuildingSources = false; }
		OnPropertyChanged(nameof(ListTitle));
	}

	public string ListTitle => SelectedSource is { Kind: SourceKind.Book or SourceKind.Group or SourceKind.SmartGroup }
		? SelectedSource.Title : "All Contacts";
	public IEnumerable<ContactItem> AllContacts() => Accounts.SelectMany(account => account.Books).SelectMany(book => book.Contacts);

	private IEnumerable<ContactItem> SourceContacts(SourceItem? source = null) => (source ?? SelectedSource) switch
	{
		{ Kind: SourceKind.Book, Book: { } book } => book.Contacts,
		{ Kind: SourceKind.Group, Book: { } book, Group: { } group } => book.Members(group),
		{ Kind: SourceKind.SmartGroup, SmartGroup: { } smart } => SmartMembers(smart),
		_ => AllContacts(),
	};

	public event Action<IReadOnlyList<ContactItem>, bool>? SelectionRequested;

	/// <summary>A count written with the current culture's group separators,
	/// or empty when there is none.</summary>
	internal static string CountText(int n)
	{
		// Zero gives an empty string rather than "0", so an empty group or book shows no count at
		// all; 1234567 shows as "1,234,567" under en-US and "1.234.567" under de-DE.
		if (n != 0)
			return n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
		return string.Empty;
	}
}
