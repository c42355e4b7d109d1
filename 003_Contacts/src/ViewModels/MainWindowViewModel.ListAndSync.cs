using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Contacts.Core;
using Contacts.Core.Accounts;
using Contacts.Core.VCard;
using Contacts.Services;
using IxvaRen;

namespace Contacts.ViewModels;

/// The main window.
public sealed partial class MainWindowViewModel : ObservableObject
{
	/// Rebuilds the middle column from the selected source: filters by the search
	/// text, sorts, adds a letter row before each section and keeps the selection.
	public void RebuildList(bool selectFirst = false, bool requestSelection = true)
	{
		var query = SearchText.Trim();
		var items = SourceContacts().ToList();
		var me = MyCardItem();
		foreach (var item in items)
		{
			item.Refresh(NameOrder, SortOrder);
			item.IsMe = ReferenceEquals(item, me);
		}
		if (query.Length > 0) items = items.Where(i => i.Matches(query)).ToList();
		var comparer = StringComparer.Create(CultureInfo.CurrentCulture, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
		items = items
			.OrderBy(i => i.SortKey.Length == 0 ? 2 : i.Section == "#" ? 1 : 0)
			.ThenBy(i => i.SortKey, comparer)
			.ThenBy(i => i.Display, comparer)
			.ToList();
		// The extra room is for the letter rows placed between sections.
		var rows = new List<ContactRow>(items.Count + 30);
		string? section = null;
		foreach (var item in items)
		{
			// A letter row goes in whenever the section changes. This only gives one header per
			// letter because the sort above keeps each section together; a different ordering
			// would repeat headers.
			if (item.Section != section)
			{
				section = item.Section;
				rows.Add(new ContactRow { Letter = section });
			}
			rows.Add(new ContactRow { Item = item });
		}
		Rows = rows;
		ListSummary = query.Length > 0
			? items.Count == 0 ? "No results" : Fmt.Count(items.Count, "result", "results")
			: Fmt.Count(items.Count, "card", "cards");
		OnPropertyChanged(nameof(IsListEmpty));
		OnPropertyChanged(nameof(EmptyListText));
		// The selection is carried across the rebuild by key, not by reference, because Refresh
		// replaces the item objects.
		var keys = SelectedContacts.Select(c => c.Key).ToHashSet();
		var selection = items.Where(i => keys.Contains(i.Key)).ToList();
		// The first card is picked only when no previous selection survived, the list has cards,
		// and either the caller asked for it or no card is open. A new unsaved card is never
		// replaced this way.
		if (selection.Count == 0 && (selectFirst || Card is null) && items.Count > 0 && Card is not { IsNew: true })
		{
			selection = [items[0]];
		}
		// A new card isn't in the list yet, so nothing there is selected.
		if (Card is { IsNew: true }) selection = [];
		if (requestSelection) SelectionRequested?.Invoke(selection, true);
	}

	/// Rows with no contacts at all say so; rows whose search found nothing say
	/// that instead, so a blank list never looks broken.
	public bool IsListEmpty => Rows.Count == 0;
	public string EmptyListText => IsSearching
		? "No contacts match your search."
		: SelectedSource?.Kind == SourceKind.Group ? "No one is in this group yet."
		: SelectedSource?.Kind == SourceKind.SmartGroup ? "No cards match this smart group's conditions."
		: "No contacts";

	public bool HasCard => Card is not null && !IsMultipleSelection;

	public bool IsMultipleSelection => SelectedContacts.Count > 1;

	public bool NothingSelected => Card is null && SelectedContacts.Count <= 1;

	public string SelectionSummary => SelectedContacts.Count.ToString("N0", CultureInfo.CurrentCulture) + " cards selected";

	public async Task SelectionChangedAsync(IReadOnlyList<ContactItem> selected)
	{
		// Clicking the card that is already shown only updates the selection. Building a new card
		// view here would throw away edits in progress.
		if (selected.Count == 1 && Card?.Item?.Key == selected[0].Key && !Card.IsNew)
		{
			SelectedContacts = selected;
			NotifySelection();
			return;
		}
		// An empty selection while editing comes from the list being rebuilt, not from the user,
		// so it must not close the card.
		if (Card is { IsEditing: true } && selected.Count == 0) return; // programmatic no-op
		// If the user stays on the card, the list is told to select the card's item again, and
		// false marks this as a restore rather than a new choice.
		if (Card is { IsEditing: true, IsDirty: true } && !await ConfirmLeaveCardAsync())
		{
			var shown = Card?.Item;
			SelectionRequested?.Invoke(shown is null ? Array.Empty<ContactItem>() : [shown], false);
			return;
		}
		SelectedContacts = selected;
		Card = selected.Count == 1
			? new ContactCardViewModel(this, selected[0], selected[0].Book, selected[0].Data, false)
			: null;
		NotifySelection();
		if (selected.Count == 1) _ = FetchPhotoIfNeededAsync(selected[0]);
	}

	private void NotifySelection()
	{
		OnPropertyChanged(nameof(HasCard));
		OnPropertyChanged(nameof(IsMultipleSelection));
		OnPropertyChanged(nameof(NothingSelected));
		OnPropertyChanged(nameof(SelectionSummary));
		OnPropertyChanged(nameof(HasSelection));
		OnPropertyChanged(nameof(CanMergeSelection));
		MakeMyCardCommand.NotifyCanExecuteChanged();
		MergeSelectedCommand.NotifyCanExecuteChanged();
		DeleteSelectedCommand.NotifyCanExecuteChanged();
		ExportSelectedCommand.NotifyCanExecuteChanged();
	}

	/// True when there is at least one selected card the list can act on.
	public bool HasSelection => SelectedContacts.Count > 0;

	/// Whether the viewed card is being edited.
	public bool IsEditing => Card?.IsEditing ?? false;

	/// Called when the card starts or stops editing, so the toolbar and menu
	/// command states track the current card.
	public void NotifyEditingChanged()
	{
		OnPropertyChanged(nameof(IsEditing));
		OnPropertyChanged(nameof(ShowsBack));
		NotifyUndo();
	}

	/// Before leaving a card with unsaved edits, asks whether to save them.
	/// False means the user chose to stay on the card.
	public async Task<bool> ConfirmLeaveCardAsync()
	{
		var card = Card;
		if (card is null || !card.IsEditing) return true;
		if (!card.IsDirty) return true; // nothing was changed or the save already succeeded
		var choice = await _ui.AskAsync(
			card.IsNew ? "Save this new contact?" : "Save your changes?",
			card.IsNew ? "The new card hasn't been saved yet." : "You've changed this card but haven't saved it.",
			"Save", "Don't Save", "Cancel");
		if (choice is "Cancel" or null) return false;
		// "Don't Save" lets the user leave without saving. "Save" lets them leave only if the save
		// succeeds; a failed save keeps them on the card.
		return choice is not "Save" || await card.SaveAsync(false);
	}

	/// Takes the card out of memory. A new card never existed, so it's discarded.
	public void CloseCard()
	{
		var wasNew = Card?.IsNew == true;
		Card = null;
		// Leaving an unsaved new card ends the editing state too.
		NotifyEditingChanged();
		if (wasNew)
		{
			// Closing an unsaved new card leaves nothing to show, so the first card in the list is
			// selected.
			RebuildList(selectFirst: true);
		}
		else if (SelectedContacts.Count == 1)
		{
			Card = new ContactCardViewModel(this, SelectedContacts[0], SelectedContacts[0].Book, SelectedContacts[0].Data, false);
		}
		NotifySelection();
	}

	public event Action? FocusCardRequested;

	/// The Edit button.
	[RelayCommand]
	private async Task EditCard()
	{
		if (Card is null) return;
		await Card.ToggleEditCommand.ExecuteAsync(null);
		// Card is read again because toggling can close or replace it.
		if (Card?.IsEditing == true) FocusCardRequested?.Invoke();
	}

	/// Cancel button.
	public void CancelEditing()
	{
		if (Card is null) return;
		Card.CancelCommand.Execute(null);
	}

	/// The books a contact can be saved to.
	public IEnumerable<BookViewModel> WritableBooks()
		=> Accounts.SelectMany(a => a.Books).Where(b => !b.IsReadOnly);

	/// The selected source if it is writable, then the remembered default book,
	/// then an account's default book, then any writable book.
	public BookViewModel? DefaultBook()
	{
		// Viewing a book is not choosing it as the app default.
		if (SelectedSource?.Book is { } selected && !selected.IsReadOnly) return selected;
		var all = WritableBooks().ToList();
		// A remembered default book that is no longer writable or no longer exists is skipped, and
		// the search falls through to an online account's own default, then to any writable book.
		return all.FirstOrDefault(b => b.Key == _state.DefaultBook)
			?? all.FirstOrDefault(b => b.Info.IsDefault && !b.Account.IsLocal)
			?? all.FirstOrDefault();
	}

	/// Remembers the default book.
	public void SetDefaultBook(BookViewModel book)
	{
		_state.DefaultBook = book.Key;
		SaveNow();
	}

	public bool IsSearching => !string.IsNullOrWhiteSpace(SearchText);

	[RelayCommand]
	private void ClearSearch() => SearchText = string.Empty;

	public async Task OpenFieldAsync(CardField field)
	{
		var value = field.Value.Trim();

		// Blocked address schemes return no URI at all. That must remain a
		// silent no-op: a malicious card cannot request an opener error dialog.
		var uri = field.Kind switch
		{
			FieldKind.SocialProfile => Uri.TryCreate(field.Link, UriKind.Absolute, out var profile)
				&& profile.Scheme is "http" or "https" ? profile : null,
			FieldKind.Phone => Uri.TryCreate("tel:" + new string(value.Where(c => char.IsDigit(c) || c is '+' or '*' or '#').ToArray()),
				UriKind.Absolute, out var tel) ? tel : null,
			FieldKind.Email => Uri.TryCreate("mailto:" + value, UriKind.Absolute, out var mail) ? mail : null,
			FieldKind.Url => Uri.TryCreate(value.Contains("://", StringComparison.Ordinal) ? value : "https://" + value,
				UriKind.Absolute, out var web) && web.Scheme is "http" or "https" ? web : null,
			FieldKind.Address => MapUri(value.Replace('\n', ' ')),
			_ => null
		};
		if (uri is null) return;
		try { await _ui.OpenUrlAsync(uri); }
		catch (Exception ex) { Status($"Couldn't open {value}: {ex.Message}", true); }
	}

	private static Uri MapUri(string address)
		=> OperatingSystem.IsMacOS()
			? new("maps://?q=" + Uri.EscapeDataString(address)) // Apple Maps
			: new("https://www.openstreetmap.org/search?query=" + Uri.EscapeDataString(address));

	/// Asks for the text of a custom label. The user may cancel.
	public Task<string?> AskCustomLabelAsync(string current)
		=> _ui.PromptAsync("Custom Label", "Enter a label for this field.",
			ContactLabels.IsCustom(current) ? current : string.Empty, "OK");

	public async Task ChoosePhotoAsync(ContactCardViewModel card)
	{
		var path = await _ui.PickImageAsync();
		if (path is null) return;
		try
		{
			// The picture is prepared off the UI thread. Unreadable or unsupported files end in
			// the message below instead of an unhandled exception.
			var (jpeg, mime) = await Task.Run(() => PhotoTools.Prepare(path));
			card.SetPhoto(jpeg, mime);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
		{
			await _ui.AskAsync("Couldn't use the picture", ex is InvalidDataException ? ex.Message : $"Contacts couldn't read the file: {ex.Message}", "OK");
		}
	}

	// Sources

	[RelayCommand]
	private async Task OpenSettings() => await _ui.ShowSettingsAsync(new SettingsViewModel(this));

	private AccountViewModel AddAccountViewModel(AccountSettings settings)
	{
		// Stored data is loaded before the account is added, so its books appear at once, before
		// any sync.
		var account = new AccountViewModel(settings, _factory.Create(settings), _store.LoadAccount(settings.Id));
		Accounts.Add(account);
		account.Reload();
		return account;
	}

	/// Rebuilds sources and list, and points a card that isn't being edited at
	/// the current copy of its contact (or closes it if the contact is gone).
	private void Refresh()
	{
		RebuildSources();
		RebuildList();
		// A card being edited is left alone. Otherwise the contact is looked up again by book id
		// and href, since syncing replaces the item objects.
		if (Card is { IsEditing: false, Item: { } shown })
		{
			var book = shown.Book.Account.Books.FirstOrDefault(b => b.Info.Id == shown.Book.Info.Id);
			var current = book?.Contacts.FirstOrDefault(c => c.Stored.Href == shown.Stored.Href);
			if (current is null)
			{
				Card = null;
			}
			else if (!ReferenceEquals(current, shown))
			{
				Card = new ContactCardViewModel(this, current, current.Book, current.Data, false);
			}
			NotifySelection();
		}
	}

	[RelayCommand]
	private Task RefreshAccounts() => SyncAllAsync();

	public async Task SyncAllAsync()
	{
		// This flag stops a second sync from starting while one runs, for example from a toolbar
		// click during the timed sync.
		if (_syncing) return;
		_syncing = true;
		IsBusy = true;
		if (Accounts.Any(a => !a.IsLocal)) Status("Checking for changes…", false);
		try
		{
			// Accounts sync in parallel, each behind its own gate. Only the first failed account's
			// error is shown in the status.
			await Task.WhenAll(Accounts.ToList().Select(SyncAsync));
			var failed = Accounts.Where(a => a.HasError).ToList();
			if (failed.Count > 0)
			{
				Status(failed[0].DisplayName + ": " + failed[0].Error, true);
				return;
			}
			if (Accounts.Any(a => !a.IsLocal))
			{
				Status("Updated at " + Fmt.Time(DateTime.Now), false);
				return;
			}
			Status(string.Empty, false);
		}
		finally
		{
			_syncing = false;
			IsBusy = false;
		}
	}

	private async Task SyncAsync(AccountViewModel account)
	{
		// The gate allows only one operation on an account at a time, whether sync, save, delete
		// or photo update, so none of them sees the card list half changed.
		await account.Gate.WaitAsync();
		try
		{
			account.IsSyncing = true;
			var data = account.Data;
			var impl = account.Account;
			await Task.Run(() => impl.SyncAsync(data, default));
			account.Error = null;
			SaveAccount(account);
			account.Reload();
		}
		catch (AppException ex) { account.Error = ex.Message; }
		catch (Exception ex) when (ex is IOException or InvalidOperationException or XmlException or UriFormatException or JsonException)
		{ account.Error = ex.Message; }
		finally
		{
			account.IsSyncing = false;
			account.Gate.Release();
		}
		// Refresh runs after the gate is released and also after a failed sync, so the list always
		// matches whatever data the account now holds.
		Refresh();
	}

	private void SaveAccount(AccountViewModel account)
	{
		try { _store.SaveAccount(account.Settings.Id, account.Data); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{ Trace.WriteLine($"Couldn't save {account.DisplayName}: {ex.Message}"); }
		SaveNow();
	}

	/// Writes a changed card back to its book.
	private async Task<StoredCard> PutExistingAsync(BookViewModel book, StoredCard stored, string vcf)
	{
		var account = book.Account;
		await account.Gate.WaitAsync();
		try
		{
			// The stored ETag goes with the write so the account can refuse the change if the card
			// changed elsewhere. PutNewAsync sends none.
			var saved = Keep(await account.Account.PutAsync(book.Info, stored.Href, vcf, stored.ETag, false, default), vcf, account);
			var index = book.Info.Cards.FindIndex(c => c.Href == stored.Href);
			if (index >= 0) book.Info.Cards[index] = saved; else book.Info.Cards.Add(saved);
			Recorded(book, stored, saved);
			SaveAccount(account);
			book.Reload();
			return saved;
		}
		finally { account.Gate.Release(); }
	}

	private async Task<StoredCard> PutNewAsync(BookViewModel book, string href, string vcf)
	{
		var account = book.Account;
		await account.Gate.WaitAsync();
		try
		{
			var saved = Keep(await account.Account.PutAsync(book.Info, href, vcf, null, true, default), vcf, account);
			// Removing any card with the same href first keeps the book from listing a card twice
			// if the server reused one.
			book.Info.Cards.RemoveAll(c => c.Href == saved.Href);
			book.Info.Cards.Add(saved);
			Recorded(book, null, saved);
			SaveAccount(account);
			book.Reload();
			return saved;
		}
		finally { account.Gate.Release(); }
	}

	/// <summary>
	/// If the server returns no card text, the text that was sent is kept. Setting PhotoETag to the
	/// new ETag marks the photo as current, so no fetch follows right after a save.
	/// </summary>
	private static StoredCard Keep(SavedCard saved, string vcf, AccountViewModel account)
		=> new()
		{
			Href = saved.Href,
			ETag = saved.ETag,
			Vcf = saved.Vcf ?? vcf,
			PhotoETag = account.Account.FetchesPhotosSeparately ? saved.ETag : null
		};

	private async Task DeleteStoredAsync(BookViewModel book, StoredCard stored)
	{
		var account = book.Account;
		await account.Gate.WaitAsync();
		try
		{
			await account.Account.DeleteAsync(book.Info, stored.Href, stored.ETag, default);
			book.Info.Cards.RemoveAll(c => c.Href == stored.Href);
			Recorded(book, stored, null);
			SaveAccount(account);
			book.Reload();
		}
		finally { account.Gate.Release(); }
	}

	/// Saves the card as one undo step.
	public Task<bool> SaveCardAsync(ContactCardViewModel card, ContactData data, bool reselect = true) => RecordAsync(
		card.IsNew || card.Item is null ? "New Card" : "Edit Card",
		() => SaveCardNowAsync(card, data, reselect));

	/// Deletes the selected cards.
	[RelayCommand(CanExecute = nameof(HasSelection))]
	private Task DeleteSelected() => DeleteContactsAsync(SelectedContacts);

	public async Task DeleteContactsAsync(IReadOnlyList<ContactItem> contacts)
	{
		var deletable = contacts.Where(c => !c.Book.IsReadOnly).ToList();
		if (deletable.Count == 0)
		{
			if (contacts.Count > 0)
			{
				await _ui.AskAsync("Can't delete", "These cards are in a read-only address book.", "OK");
			}
			return;
		}
		var prompt = deletable.Count == 1 ? "Delete “" + deletable[0].Display + "”?" : $"Delete {deletable.Count} cards?";
		var accounts = deletable.Select(c => c.Book.Account).Distinct().ToList();
		// "Your other devices" is mentioned only when every card belongs to one online account.
		var scope = accounts is [{ IsLocal: false }] ? " from " + accounts[0].DisplayName + " and your other devices" : string.Empty;
		if (await _ui.AskAsync(prompt, (deletable.Count == 1 ? "The card" : "They") + " will be deleted" + scope + ".", "Delete", "Cancel") != "Delete") return;

		int done = 0;
		// The card about to be deleted is put aside before the network work.
		IsBusy = true;
		try
		{
			if (Card is not null)
			{
				// The open card is closed before the deletions start, so it can't be edited or
				// saved while its card is being removed.
				Card = null;
			}
			await RecordAsync(deletable.Count == 1 ? "Delete Card" : "Delete Cards", async () =>
			{
				foreach (var item in deletable) { await DeleteStoredAsync(item.Book, item.Stored); done++; }
			});
			// After an error part-way through, done counts only the cards actually deleted.
			Status(done == 1 ? "Deleted “" + deletable[0].Display + "”." : $"Deleted {done} cards.", false);
		}
		catch (AppException ex) { await _ui.AskAsync("Couldn't delete", ex.Message, "OK"); }
		finally
		{
			IsBusy = false;
			// The selection is cleared and the first card selected even after a failure, because
			// some cards may already be gone.
			SelectedContacts = [];
			RebuildSources();
			RebuildList(true);
		}
	}

	private async Task FetchPhotoIfNeededAsync(ContactItem item)
	{
		// Only accounts that keep photos apart from the card need a fetch, and
		// only when the stored photo is older than the card.
		var account = item.Book.Account;
		// When PhotoETag equals ETag the stored photo already belongs to this version of the card.
		if (!account.Account.FetchesPhotosSeparately || item.Stored.PhotoETag == item.Stored.ETag) return;
		try
		{
			// The download happens outside the gate so a slow fetch doesn't block saves. Because
			// of that, the card is checked again once the gate is held.
			var photo = await Task.Run(() => account.Account.GetPhotoAsync(item.Book.Info, item.Stored.Href, default));
			await account.Gate.WaitAsync();
			ContactItem? current;
			try
			{
				var stored = item.Stored;
				// This compares object references, so a card replaced by a sync or a save also
				// counts as gone.
				if (!item.Book.Info.Cards.Contains(stored)) return; // deleted or renamed while the fetch ran
				if (photo is not null)
				{
					var raw = item.Card.Clone();
					var data = ContactReader.Read(raw);
					data.Photo = photo.Data;
					data.PhotoType = photo.MediaType;
					ContactWriter.Apply(raw, data, false);
					stored.Vcf = raw.Serialize();
				}
				// The card is marked as checked even when it has no photo, so the fetch isn't
				// repeated on every selection.
				stored.PhotoETag = stored.ETag;
				SaveAccount(account);
				item.Book.Reload();
			}
			finally { account.Gate.Release(); }
			if (photo is null) return;
			// Reload made new items, so the shown card and the selection are pointed at the fresh
			// copy.
			current = item.Book.Find(item.Stored);
			if (current is not null)
			{
				if (Card?.Item?.Key == current.Key) Card.PhotoArrived(current);
				if (SelectedContacts is [var one] && one.Key == current.Key) SelectedContacts = [current];
				RebuildList(false);
			}
		}
		catch (AppException ex) { Trace.WriteLine($"Picture of {item.Display}: {ex.Message}"); }
	}

	/// A book that can hold a new group: the source you are looking at, then the
	/// default book, then any writable book that supports groups.
	private BookViewModel? GroupBook()
		=> SelectedSource?.Book is { SupportsGroups: true } selected ? selected
			: DefaultBook() is { SupportsGroups: true } def ? def
			: WritableBooks().FirstOrDefault(b => b.SupportsGroups);

	[RelayCommand]
	private Task NewGroup() => NewGroupAsync([]);
}
