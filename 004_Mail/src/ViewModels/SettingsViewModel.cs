/*
 * Backs the settings window, editing the account list and the general options held by the main
 * view model. Account commands delegate to the main view model and then reselect an entry, and the
 * commands that need a selection are re-queried whenever it changes. Each general option is
 * written into the shared state and saved as soon as it changes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mail.Core;

namespace Mail.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly MainWindowViewModel _main;

    public IReadOnlyList<string> Pages { get; } = ["Accounts", "General"];
    public IReadOnlyList<IntervalOption> Intervals { get; } =
    [
        new(1, "Every minute"),
        new(2, "Every 2 minutes"),
        new(5, "Every 5 minutes"),
        new(15, "Every 15 minutes"),
        new(30, "Every 30 minutes"),
        new(60, "Every hour"),
        new(0, "Manually")
    ];

    public SettingsViewModel(MainWindowViewModel main)
    {
        _main = main;
        _selectedAccount = main.Accounts.FirstOrDefault();
        // A stored interval missing from the list, such as 10, falls back to Intervals[2], "Every
        // 5 minutes"; assigning the fields directly here runs none of the change handlers, so
        // opening settings saves nothing.
        _checkInterval = Intervals.FirstOrDefault(i => i.Minutes == main.State.CheckIntervalMinutes) ?? Intervals[2];
        _remoteContent = main.State.RemoteContent;
        _markReadOnOpen = main.State.MarkReadOnOpen;
        _selectedPage = Pages[0];
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAccountsPage), nameof(IsGeneralPage))]
    private string _selectedPage;          // "Accounts" | "General"

    public bool IsAccountsPage => SelectedPage == "Accounts";
    public bool IsGeneralPage => SelectedPage == "General";

    public ObservableCollection<AccountViewModel> Accounts => _main.Accounts;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditAccountCommand), nameof(RemoveAccountCommand), nameof(MoveUpCommand), nameof(MoveDownCommand))]
    private AccountViewModel? _selectedAccount;

    [ObservableProperty]
    private IntervalOption _checkInterval;

    [ObservableProperty]
    private RemoteContentPolicy _remoteContent;

    [ObservableProperty]
    private bool _markReadOnOpen;

    private bool HasAccount => SelectedAccount is not null;

    [RelayCommand]
    private async Task AddAccount()
    {
        await _main.AddAccountCommand.ExecuteAsync(null);
        // Selects whichever account is last in the list once the add finishes, or null if the list
        // is empty.
        SelectedAccount = Accounts.LastOrDefault();
    }

    [RelayCommand(CanExecute = nameof(HasAccount))]
    private async Task EditAccount()
    {
        if (SelectedAccount is not { } a) return;
        // The position is taken before editing so the entry at the same index can be reselected
        // afterwards; if that index is out of range, the first account or null is chosen.
        var index = Accounts.IndexOf(a);
        await _main.EditAccountAsync(a);
        // Restore the selection — the account may have been recreated.
        SelectedAccount = (index >= 0 && index < Accounts.Count) ? Accounts[index] : Accounts.FirstOrDefault();
    }

    [RelayCommand(CanExecute = nameof(HasAccount))]
    private async Task RemoveAccount()
    {
        if (SelectedAccount is not { } a) return;
        await _main.RemoveAccountAsync(a);
        SelectedAccount = Accounts.FirstOrDefault();
    }

    [RelayCommand(CanExecute = nameof(HasAccount))]
    private async Task MoveUp()
    {
        if (SelectedAccount is not { } account) return;
        await _main.MoveAccountAsync(account, -1);
        SelectedAccount = account;
    }

    [RelayCommand(CanExecute = nameof(HasAccount))]
    private async Task MoveDown()
    {
        if (SelectedAccount is not { } account) return;
        await _main.MoveAccountAsync(account, +1);
        SelectedAccount = account;
    }

    // ----- Trusted senders (General page) -----

    public int TrustedSenderCount => _main.State.TrustedSenders.Count;
    public bool HasTrustedSenders => TrustedSenderCount > 0;

    [RelayCommand]
    private void ForgetTrustedSenders()
    {
        _main.State.TrustedSenders.Clear();
        _main.SaveNow();
        // Both counts are computed from the state, so their change must be announced by hand.
        OnPropertyChanged(nameof(TrustedSenderCount));
        OnPropertyChanged(nameof(HasTrustedSenders));
    }

    partial void OnCheckIntervalChanged(IntervalOption value)
    {
        // The state is updated before ApplyCheckInterval runs, so it sees the new value; 0 comes
        // from the "Manually" entry.
        _main.State.CheckIntervalMinutes = value.Minutes;
        _main.ApplyCheckInterval();
        _main.SaveNow(); // save this option setting immediately
    }

    partial void OnRemoteContentChanged(RemoteContentPolicy value)
    {
        _main.State.RemoteContent = value;
        _main.SaveNow();
        // The rerender task is discarded, so the setter returns without waiting for it.
        _ = _main.RerenderAsync();
    }

    partial void OnMarkReadOnOpenChanged(bool value)
    {
        _main.State.MarkReadOnOpen = value;
        _main.SaveNow();
    }
}
