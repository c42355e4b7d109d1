/*
 * Backs a settings screen with a General page for sort order, name order, default book and sync
 * interval, and an Accounts page for adding, editing, removing and reordering accounts. Accounts,
 * books and stored state all live in the main view model, so this class mostly delegates to it.
 * Each setting change is written into that state at once and followed by a call back into the main
 * view model. The constructor requires main.State to be non-null.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Contacts.Core;

namespace Contacts.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
	private readonly MainWindowViewModel _main;

	public IReadOnlyList<string> Pages { get; } = ["General", "Accounts"];

	/// <summary>
	/// Changing the page also notifies both page flags so the view can switch panels.
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(IsAccountsPage), nameof(IsGeneralPage))] private string _selectedPage;

	public IReadOnlyList<Option<SortOrder>> SortOrders { get; } = [
		new(SortOrder.LastName, "Last Name"),
		new(SortOrder.FirstName, "First Name"),
	];

	public IReadOnlyList<Option<NameOrder>> NameOrders { get; } = [
		new(NameOrder.FirstLast, "Before last name"),
		new(NameOrder.LastFirst, "Following last name"),
	];

	public IReadOnlyList<IntervalOption> Intervals { get; } = [
		new(5, "Every 5 minutes"),
		new(10, "Every 10 minutes"),
		new(15, "Every 15 minutes"),
		new(30, "Every 30 minutes"),
		new(60, "Every hour"),
		new(0, "Manually"),
	];

	/// <summary>
	/// Changing the selection re-checks whether the four account commands can run.
	/// </summary>
	[ObservableProperty, NotifyCanExecuteChangedFor(nameof(EditAccountCommand), nameof(RemoveAccountCommand), nameof(MoveUpCommand), nameof(MoveDownCommand))] private AccountViewModel _selectedAccount;

	[ObservableProperty] private Option<SortOrder> _sortChoice;
	[ObservableProperty] private Option<NameOrder> _nameChoice;
	[ObservableProperty] private BookViewModel _defaultBook;
	[ObservableProperty] private IntervalOption _syncInterval;

	public SettingsViewModel(MainWindowViewModel main)
	{
		_main = main;
		// Backing fields are set directly here, so the change handlers below do not run while the
		// screen is being built.
		AppState state = main.State!;
		_selectedAccount = main.Accounts.FirstOrDefault();
		_selectedPage = Pages[0];
		// A stored interval missing from the list, such as 7, falls back to Intervals[2], every 15
		// minutes.
		_syncInterval = Intervals.FirstOrDefault(i => i.Minutes == state.SyncIntervalMinutes) ?? Intervals[2];
		// First throws if the stored order matches no option.
		_sortChoice = SortOrders.First(o => o.Value == state.SortOrder);
		_nameChoice = NameOrders.First(o => o.Value == state.NameOrder);
		// The stored book key is tried first, then a default book on a non-local account, then any
		// writable book, and finally null.
		List<BookViewModel> books = [.. main.WritableBooks()];
		_defaultBook = books.FirstOrDefault(b => b.Key == state.DefaultBook)
			?? books.FirstOrDefault(b => b.Info.IsDefault && !b.Account.IsLocal)
			?? books.FirstOrDefault();
	}

	public bool IsAccountsPage => SelectedPage == "Accounts";
	public bool IsGeneralPage => SelectedPage == "General";

	public ObservableCollection<AccountViewModel> Accounts => _main.Accounts;

	/// <summary>
	/// Local accounts can be moved but not edited or removed.
	/// </summary>
	private bool CanChangeAccount => SelectedAccount != null && !SelectedAccount.IsLocal;
	private bool HasAccount => SelectedAccount != null;

	[RelayCommand]
	private async Task AddAccount()
	{
		await _main.AddAccountCommand.ExecuteAsync(null);
		// Selects the last account, where a newly added account is expected to appear.
		SelectedAccount = Accounts.LastOrDefault();
		// WritableBooks builds a new list on each read, so this notification makes bindings read
		// it again.
		OnPropertyChanged(nameof(WritableBooks));
	}

	[RelayCommand(CanExecute = nameof(CanChangeAccount))]
	private async Task EditAccount()
	{
		if (SelectedAccount is not { } account)
			return;
		await _main.EditAccountAsync(account);
		SelectedAccount = account;
	}

	[RelayCommand(CanExecute = nameof(CanChangeAccount))]
	private async Task RemoveAccount()
	{
		if (SelectedAccount is not { } account)
			return;
		await _main.RemoveAccountAsync(account);
		SelectedAccount = Accounts.FirstOrDefault();
		OnPropertyChanged(nameof(WritableBooks));
	}

	[RelayCommand(CanExecute = nameof(HasAccount))]
	private void MoveUp()
	{
		if (SelectedAccount is not { } account)
			return;
		// -1 moves the account one position earlier.
		_main.MoveAccount(account, -1);
		SelectedAccount = account;
	}

	[RelayCommand(CanExecute = nameof(HasAccount))]
	private void MoveDown()
	{
		if (SelectedAccount is not { } account)
			return;
		_main.MoveAccount(account, 1);
		SelectedAccount = account;
	}

	public IReadOnlyList<BookViewModel> WritableBooks => [.. _main.WritableBooks()];

	partial void OnSortChoiceChanged(Option<SortOrder> value)
	{
		_main.State!.SortOrder = value.Value;
		_main.SettingsChanged();
	}

	partial void OnNameChoiceChanged(Option<NameOrder> value)
	{
		_main.State!.NameOrder = value.Value;
		_main.SettingsChanged();
	}

	/// <summary>
	/// A null selection, as when no writable book exists, is ignored.
	/// </summary>
	partial void OnDefaultBookChanged(BookViewModel value)
	{
		if (value != null)
			_main.SetDefaultBook(value);
	}

	/// <summary>
	/// The interval is applied and saved immediately, instead of going through SettingsChanged.
	/// </summary>
	partial void OnSyncIntervalChanged(IntervalOption value)
	{
		_main.State!.SyncIntervalMinutes = value.Minutes;
		_main.ApplySyncInterval();
		_main.SaveNow();
	}
}
