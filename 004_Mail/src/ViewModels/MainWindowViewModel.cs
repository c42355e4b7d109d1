/*
 * Builds an account view model for each saved account, turns their folder lists into a flat
 * navigation list, loads and pages the message list of the selected mailbox, and drives the reader
 * pane. A check for new mail runs GetMail, which refreshes every account's folders in parallel and
 * then calls RebuildMailboxes. When the selected row changes, OnSelectedMailboxChanged starts
 * LoadMessagesAsync, and LoadMore adds further pages using the per-folder offsets in _paging.
 * _listVersion is shared by all list loads: each new load increments it, and any await that comes
 * back under an older number drops its results. The view reports selected messages through
 * SetSelection, which opens a single message in the reader, and SaveNow writes the shared AppState
 * back to the store.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxvaRen.UI;
using IxvaRen.Updates;
using Mail.Core;
using Mail.Services;
using MimeKit;

namespace Mail.ViewModels;

/// <summary>
/// The app's brain: accounts and their folders in the navigation pane, the message list of
/// the selected mailbox, the reader, compose hand-offs and the background check for new mail.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject, IComposeHost
{
    /// <summary>Messages fetched per page of the list.</summary>
    public const int PageSize = 50;
    /// <summary>
    /// Fixed key of the combined inbox row; account header rows use the account id and folder rows
    /// use the account id, a slash and the folder id.
    /// </summary>
    private const string AllInboxesKey = "all-inboxes";

    private readonly AppDataStore _store;
    private readonly AppState _state;
    private readonly MailAccountFactory _factory;
    private readonly IUiServices _ui;
    /// <summary>
    /// Runs GetMail on each tick; ApplyCheckInterval sets its interval and decides whether it runs
    /// at all.
    /// </summary>
    private readonly DispatcherTimer _checkTimer;

    /// <summary>Every message loaded for the current mailbox, before the filter.</summary>
    private readonly List<MessageItemViewModel> _loaded = [];
    /// <summary>
    /// How far each source folder of the list has been read, and its total. Keyed by the folder
    /// object itself: a folder's counts change as it is read, and with them its record equality.
    /// </summary>
    private readonly Dictionary<MailFolder, (int Offset, int Total)> _paging = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// The messages the view reports as selected; SelectedMessage, the toggle labels and the
    /// commands' can-execute state all read this list.
    /// </summary>
    private IReadOnlyList<MessageItemViewModel> _selection = [];
    /// <summary>
    /// Token source of the reader's current fetch; each ShowMessageAsync replaces it and a new
    /// selection cancels it, so a slow earlier fetch can't fill the reader.
    /// </summary>
    private CancellationTokenSource? _readCts;
    /// <summary>
    /// Incremented by every LoadMessagesAsync and by RemoveAccountAsync when it empties the pane;
    /// loads compare their captured number with it after each await and quit if it moved on.
    /// </summary>
    private int _listVersion;
    /// <summary>
    /// _rebuilding silences OnSelectedMailboxChanged while rows are swapped; _searching, while set,
    /// blocks paging and the refresh in GetMail; _checking keeps GetMail from running twice at
    /// once.
    /// </summary>
    private bool _rebuilding, _searching, _checking;
    /// <summary>The message whose remote content was asked for with the banner's button.</summary>
    private string? _remoteAllowedFor;

    /// <summary>
    /// Nothing connects here: the first check happens in StartAsync. Rebuilding the pane at the end
    /// selects a mailbox row, if one exists, and that selection starts the first list load.
    /// </summary>
    public MainWindowViewModel(AppDataStore store, MailAccountFactory factory, IUiServices ui,
        UpdateService? updates = null, Action? close = null)
    {
        _store = store;
        _factory = factory;
        _ui = ui;
        // Loaded once; every later setting change goes into this object and reaches disk only
        // through SaveNow.
        _state = store.Load();
        // Without a given service, a default one reporting version "0.0.0" is made; the callbacks
        // let AppUpdates read and persist its setting, ask through the UI and write to the status
        // line, with close defaulting to doing nothing.
        Updates = new AppUpdates(updates ?? new UpdateService(MailApp.Updates, "0.0.0"),
            MailApp.Updates, () => _state.CheckForUpdates, value =>
            {
                _state.CheckForUpdates = value;
                SaveNow();
            },
            (title, message, buttons) => _ui.AskAsync(title, message, buttons)!, text => StatusText = text,
            close ?? (() => { }));
        Updates.Start();
        // Set on the field, so no change notification fires and the write-back handler doesn't run
        // during construction.
        _isNavCollapsed = _state.NavCollapsed;
        foreach (AccountSettings settings in _state.Accounts)
            Accounts.Add(new AccountViewModel(settings, _factory.Create(settings)));

        _checkTimer = new DispatcherTimer();
        // An overlapping tick is harmless: GetMail returns at once while _checking is set.
        _checkTimer.Tick += async (_, _) => await GetMail();
        ApplyCheckInterval();
        // Set before the first rebuild so the saved mailbox is preferred; RebuildMailboxes clears
        // it only once a row with that key exists.
        _restoreKey = _state.SelectedMailbox;
        RebuildMailboxes();
    }

    public AppState State => _state;
    public AppUpdates Updates { get; }
    public ReaderViewModel Reader { get; } = new();
    public ObservableCollection<AccountViewModel> Accounts { get; } = [];
    public ObservableCollection<MailboxNode> Mailboxes { get; } = [];
    public ObservableCollection<MessageItemViewModel> Messages { get; } = [];
    public IReadOnlyList<string> RecentAddresses => _state.RecentAddresses;

    /// <summary>
    /// Besides these notifications, the generated setter calls OnSelectedMailboxChanged, which is
    /// what loads the list.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ListTitle), nameof(JunkLabel))]
    private MailboxNode? _selectedMailbox;

    [ObservableProperty] private MessageFilter _filter;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// Loading state feeds CanLoadMore, so the Load More command is disabled while any list load
    /// runs.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanLoadMore)), NotifyCanExecuteChangedFor(nameof(LoadMoreCommand))]
    private bool _isLoadingList;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsNav))]
    private bool _isNavCollapsed;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsNav), nameof(ShowsList), nameof(ShowsReader), nameof(ShowsBack))]
    private bool _isCompact;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsNav), nameof(ShowsList), nameof(ShowsReader), nameof(ShowsBack))]
    private CompactPage _page = CompactPage.Messages;

    /// <summary>
    /// In compact mode Page shows one pane at a time; in the wide layout the list and reader always
    /// show and the navigation pane shows unless collapsed.
    /// </summary>
    public bool ShowsNav => IsCompact ? Page == CompactPage.Mailboxes : !IsNavCollapsed;
    public bool ShowsList => !IsCompact || Page == CompactPage.Messages;
    public bool ShowsReader => !IsCompact || Page == CompactPage.Message;
    public bool ShowsBack => IsCompact && Page != CompactPage.Mailboxes;

    /// <summary>Remembered across sessions; the window reads it at start and writes it on close.</summary>
    public double MessageListWidth
    {
        get => _state.MessageListWidth;
        set => _state.MessageListWidth = value;
    }

    /// <summary>
    /// The account name is added only to folder rows and only with several accounts, e.g. "Inbox —
    /// Work"; All Inboxes and single-account folders show just the label.
    /// </summary>
    public string ListTitle => SelectedMailbox switch
    {
        null => "No mailbox",
        { Kind: MailboxKind.Folder, Account: { } a } node when Accounts.Count > 1 => node.Label + " — " + a.DisplayName,
        { } node => node.Label,
    };

    /// <summary>The one selected message, or null with none or several.</summary>
    public MessageItemViewModel? SelectedMessage => _selection.Count == 1 ? _selection[0] : null;
    public bool HasSelection => _selection.Count > 0;
    /// <summary>
    /// True when any folder read so far has fewer messages read than its total: (50, 120) allows
    /// more, (120, 120) doesn't.
    /// </summary>
    public bool CanLoadMore => !_searching && !IsLoadingList && _paging.Values.Any(p => p.Offset < p.Total);

    /// <summary>
    /// The labels flip only when every selected message is read (or flagged); a mixed selection
    /// offers "Mark as Read" and "Flag".
    /// </summary>
    public string ReadToggleLabel => _selection.Count > 0 && _selection.All(m => m.IsRead) ? "Mark as Unread" : "Mark as Read";
    public string FlagToggleLabel => _selection.Count > 0 && _selection.All(m => m.IsFlagged) ? "Unflag" : "Flag";
    /// <summary>
    /// Decided by the role of the selected mailbox's folder, not of the messages.
    /// </summary>
    public string JunkLabel => SelectedMailbox?.Folder?.Role == FolderRole.Junk ? "Not Junk" : "Move to Junk";

    // ---------------------------------------------------------------- life cycle

    public async Task StartAsync()
    {
        // With no accounts no check runs and the timer, if started, does the checking later.
        if (Accounts.Count == 0)
        {
            StatusText = "Add an account to get started.";
            return;
        }
        await GetMail();
    }

    public void SaveNow()
    {
        // A saved mailbox not found yet wins over the current row, so a fallback selection made
        // before its account listed its folders doesn't overwrite it; with neither, the old value
        // stays.
        _state.SelectedMailbox = _restoreKey ?? SelectedMailbox?.Key ?? _state.SelectedMailbox;
        // Only file-system and permission errors are swallowed; any other exception reaches the
        // caller.
        try { _store.Save(_state); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Losing the saved layout isn't worth stopping the app for.
            Trace.WriteLine("Couldn't save settings: " + error.Message);
        }
    }

    public void Shutdown()
    {
        // Stopped first so no tick starts a check while the accounts are being disposed; the
        // dispose tasks are started but not awaited.
        _checkTimer.Stop();
        SaveNow();
        foreach (AccountViewModel account in Accounts)
            _ = account.Mail.DisposeAsync().AsTask();
    }

    public void ApplyCheckInterval()
    {
        // Stopping first also restarts the count when the interval changes while the timer runs.
        _checkTimer.Stop();
        // Zero minutes means the mail is only checked when asked.
        if (_state.CheckIntervalMinutes > 0)
        {
            _checkTimer.Interval = TimeSpan.FromMinutes(_state.CheckIntervalMinutes);
            _checkTimer.Start();
        }
    }

    // ---------------------------------------------------------------- mailboxes

    /// <summary>Refills the navigation pane from the accounts' folders, keeping the selection.</summary>
    private void RebuildMailboxes(string? selectKey = null)
    {
        // An explicit key wins, then the saved mailbox still being looked for, then the current
        // row.
        selectKey ??= _restoreKey ?? SelectedMailbox?.Key;
        var fresh = new List<MailboxNode>();
        // The combined row appears only with two or more accounts; an account without an inbox
        // adds 0 to its badge.
        if (Accounts.Count > 1)
        {
            fresh.Add(new MailboxNode(MailboxKind.AllInboxes, AllInboxesKey, "All Inboxes", Icons.AllInboxes)
            {
                Unread = Accounts.Sum(a => a.Folder(FolderRole.Inbox)?.UnreadCount ?? 0),
            });
        }
        // Rows go in account order: a header carrying the account's error, then each of its
        // folders with its depth.
        foreach (AccountViewModel account in Accounts)
        {
            string id = account.Settings.Id.ToString("N");
            fresh.Add(new MailboxNode(MailboxKind.AccountHeader, id, account.DisplayName, Icons.Account, account)
            {
                Error = account.Error,
            });
            foreach (MailFolder folder in account.Folders)
            {
                fresh.Add(new MailboxNode(MailboxKind.Folder, id + "/" + folder.Id, folder.Name,
                    Icons.ForRole(folder.Role), account, folder, folder.Depth)
                {
                    Unread = folder.UnreadCount,
                });
            }
        }
        // The same rows for the same accounts: the rows take the new counts in place, so the pane
        // keeps its scroll and selection through a check for new mail.
        if (selectKey == SelectedMailbox?.Key && fresh.Count == Mailboxes.Count &&
            fresh.Zip(Mailboxes).All(p => p.First.Key == p.Second.Key && p.First.Account == p.Second.Account))
        {
            foreach (var (now, row) in fresh.Zip(Mailboxes))
            {
                row.Folder = now.Folder;
                row.Label = now.Label;
                row.Unread = now.Unread;
                row.Error = now.Error;
            }
            // The saved key is dropped only when a row is selected, since the current row then
            // stands for it.
            if (SelectedMailbox is not null) _restoreKey = null;
            return;
        }
        // Otherwise the rows are replaced; while the list box clears and refills it may report
        // null or header rows, which the flag makes the handler ignore.
        _rebuilding = true;
        try
        {
            Mailboxes.Clear();
            foreach (MailboxNode node in fresh) Mailboxes.Add(node);
        }
        finally
        {
            _rebuilding = false;
        }
        // Only mailbox rows match, so a key that names an account header is never selected.
        MailboxNode? wanted = Mailboxes.FirstOrDefault(n => n.Key == selectKey && n.IsMailbox);
        // The mailbox saved last time is looked for until its account has listed its folders.
        if (wanted is not null) _restoreKey = null;
        // Falls back to the first mailbox row; with no rows it is null, and the handler then loads
        // nothing.
        MailboxNode? keep = wanted ?? Mailboxes.FirstOrDefault(n => n.IsMailbox);
        // When the chosen row has the key the list was last loaded for, the selection is set with
        // the handler silenced, so no reload; when keep and _listKey are both null the second test
        // stops this branch.
        if (keep?.Key == _listKey && keep is not null)
        {
            // The same mailbox again: only the node object changes, the list stays.
            _rebuilding = true;
            SelectedMailbox = keep;
            _rebuilding = false;
        }
        else
        {
            SelectedMailbox = keep;
        }
    }

    /// <summary>The key of the mailbox the list was last loaded for.</summary>
    private string? _listKey;
    /// <summary>The list load a change of mailbox started.</summary>
    private Task _listLoad = Task.CompletedTask;
    /// <summary>The mailbox saved last time, until it is found again.</summary>
    private string? _restoreKey;

    partial void OnSelectedMailboxChanged(MailboxNode? value)
    {
        // Rebuilds set SelectedMailbox themselves and decide about loading afterwards.
        if (_rebuilding) return;
        // The list box may report a header row or a cleared selection while it refills.
        if (value is null || value.IsHeader) return;
        _searching = false;
        // The task is kept so GetMail can await a load that a rebuild started.
        _listLoad = LoadMessagesAsync(reset: true);
    }

    /// <summary>
    /// A filter change only re-filters the loaded messages; nothing is fetched.
    /// </summary>
    partial void OnFilterChanged(MessageFilter value) => ApplyFilter();

    /// <summary>
    /// Stored in the state only; it reaches disk with the next SaveNow.
    /// </summary>
    partial void OnIsNavCollapsedChanged(bool value) => _state.NavCollapsed = value;

    /// <summary>The folders the selected mailbox shows: one, or every inbox.</summary>
    private List<(AccountViewModel Account, MailFolder Folder)> Sources()
    {
        // A folder row gives its one folder, All Inboxes gives each account's inbox, skipping
        // accounts without one, and any other row or none gives an empty list, so nothing is
        // fetched.
        return SelectedMailbox switch
        {
            { Kind: MailboxKind.Folder, Account: { } a, Folder: { } f } => [(a, f)],
            { Kind: MailboxKind.AllInboxes } => Accounts
                .Where(a => a.Folder(FolderRole.Inbox) is not null)
                .Select(a => (a, a.Folder(FolderRole.Inbox)!)).ToList(),
            _ => [],
        };
    }

    /// <summary>
    /// The fourth argument is true for Sent and Drafts folders, the last one true while All Inboxes
    /// is selected.
    /// </summary>
    private MessageItemViewModel Item(MessageSummary summary, AccountViewModel account, MailFolder folder) =>
        new(summary, account, folder, folder.Role is FolderRole.Sent or FolderRole.Drafts,
            SelectedMailbox?.Kind == MailboxKind.AllInboxes);

    /// <summary>
    /// Loads the selected mailbox: from the start with <paramref name="reset"/>, otherwise the
    /// same number of messages again, for a refresh that keeps the selection.
    /// </summary>
    private async Task LoadMessagesAsync(bool reset)
    {
        // Captured before any await so later checks can tell whether a newer load has begun.
        int version = ++_listVersion;
        var sources = Sources();
        _listKey = SelectedMailbox?.Key;
        if (reset)
        {
            _loaded.Clear();
            _paging.Clear();
            Messages.Clear();
            Reader.Clear();
        }
        // Each folder asks for at least one page or as many as already read: a folder read to 130
        // refreshes 130 from offset 0, an unread one asks for 50. After a reset _paging is empty,
        // so every folder gets 50.
        var counts = sources.ToDictionary(s => s.Folder,
            s => Math.Max(PageSize, _paging.TryGetValue(s.Folder, out var p) ? p.Offset : 0), ReferenceEqualityComparer.Instance);
        IsLoadingList = true;
        try
        {
            var items = new List<MessageItemViewModel>();
            // Built apart and swapped in only after every folder answered, so a load dropped by a
            // newer version leaves _paging as it was.
            var paging = new Dictionary<MailFolder, (int, int)>(ReferenceEqualityComparer.Instance);
            foreach (var (account, folder) in sources)
            {
                try
                {
                    // Older loads aren't cancelled, only ignored once they return under a changed
                    // version.
                    MessagePage page = await account.Mail.GetMessagesAsync(folder, 0, counts[folder], CancellationToken.None);
                    if (version != _listVersion) return;
                    // The offset is the number received: asking 50 of a folder holding 12 gives
                    // (12, 12), which ends its paging.
                    paging[folder] = (page.Messages.Count, page.Total);
                    items.AddRange(page.Messages.Select(s => Item(s, account, folder)));
                }
                catch (Exception ex)
                {
                    // A failing account goes to the status line and the other folders still load;
                    // it gets no paging entry, so LoadMore skips it.
                    if (version != _listVersion) return;
                    StatusText = account.DisplayName + ": " + MailErrors.Describe(ex);
                }
            }
            _paging.Clear();
            foreach (var (folder, p) in paging) _paging[folder] = p;
            // Items already shown are kept, so a refresh doesn't drop the selection.
            var known = _loaded.ToDictionary(m => m.Key);
            _loaded.Clear();
            // Folders are merged newest first by summary date; a reused row takes the server's
            // read, flag and answered state.
            foreach (MessageItemViewModel item in items.OrderByDescending(m => m.Summary.Date))
            {
                if (known.TryGetValue(item.Key, out var old))
                {
                    old.IsRead = item.IsRead;
                    old.IsFlagged = item.IsFlagged;
                    old.IsAnswered = item.IsAnswered;
                    _loaded.Add(old);
                }
                else
                {
                    _loaded.Add(item);
                }
            }
            ApplyFilter();
            // Badges are refreshed from the folder counts after the list is rebuilt.
            UpdateUnread();
        }
        finally
        {
            // Only the newest load clears the flag, yet CanLoadMore is announced in every case
            // because _paging may have changed.
            if (version == _listVersion) IsLoadingList = false;
            OnPropertyChanged(nameof(CanLoadMore));
            LoadMoreCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Any filter other than Unread and Flagged passes every message.
    /// </summary>
    private bool Matches(MessageItemViewModel m) => Filter switch
    {
        MessageFilter.Unread => !m.IsRead,
        MessageFilter.Flagged => m.IsFlagged,
        _ => true,
    };

    /// <summary>Brings <see cref="Messages"/> in line with the loaded messages and the filter.</summary>
    private void ApplyFilter()
    {
        // Edits Messages instead of refilling it so rows stay selected: unwanted rows go first,
        // back to front so indexes hold, then each wanted row is moved or inserted into place.
        // Example: [A, B, C] filtered to [C, A] drops B, then moves C to the front.
        var wanted = _loaded.Where(Matches).ToList();
        var keep = wanted.ToHashSet();
        for (int i = Messages.Count - 1; i >= 0; i--)
            if (!keep.Contains(Messages[i])) Messages.RemoveAt(i);
        for (int i = 0; i < wanted.Count; i++)
        {
            if (i < Messages.Count && ReferenceEquals(Messages[i], wanted[i])) continue;
            int at = Messages.IndexOf(wanted[i]);
            if (at > i) Messages.Move(at, i);
            else Messages.Insert(i, wanted[i]);
        }
    }

    [RelayCommand(CanExecute = nameof(CanLoadMore))]
    private async Task LoadMore()
    {
        // Captured without incrementing, so a mailbox change during the fetch makes this page get
        // dropped.
        int version = _listVersion;
        IsLoadingList = true;
        try
        {
            var added = new List<MessageItemViewModel>();
            foreach (var (account, folder) in Sources())
            {
                // Folders without an entry, such as one that failed to load, or already read to
                // the end are skipped.
                if (!_paging.TryGetValue(folder, out var p) || p.Offset >= p.Total) continue;
                MessagePage page = await account.Mail.GetMessagesAsync(folder, p.Offset, PageSize, CancellationToken.None);
                if (version != _listVersion) return;
                _paging[folder] = (p.Offset + page.Messages.Count, page.Total);
                // A page that comes back empty ends the paging of that folder.
                if (page.Messages.Count == 0) _paging[folder] = (page.Total, page.Total);
                added.AddRange(page.Messages.Select(s => Item(s, account, folder)));
            }
            // keys.Add fails for a key already loaded, so messages that moved between pages on the
            // server aren't shown twice; the new page is sorted on its own and appended after the
            // loaded rows.
            var keys = _loaded.Select(m => m.Key).ToHashSet();
            _loaded.AddRange(added.Where(m => keys.Add(m.Key)).OrderByDescending(m => m.Summary.Date));
            ApplyFilter();
        }
        catch (Exception ex)
        {
            // An error from any folder stops the remaining folders and goes to the status line.
            StatusText = MailErrors.Describe(ex);
        }
        finally
        {
            if (version == _listVersion) IsLoadingList = false;
            OnPropertyChanged(nameof(CanLoadMore));
            LoadMoreCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Unread badges from the folders' counts, which each list load refreshes.</summary>
    private void UpdateUnread()
    {
        // Every badge is recomputed; header rows always show 0.
        foreach (MailboxNode node in Mailboxes)
        {
            node.Unread = node.Kind switch
            {
                MailboxKind.Folder => node.Folder?.UnreadCount ?? 0,
                MailboxKind.AllInboxes => Accounts.Sum(a => a.Folder(FolderRole.Inbox)?.UnreadCount ?? 0),
                _ => 0,
            };
        }
    }

    /// <summary>Connects one account and reads its folder list (POP3 downloads here).</summary>
    private async Task RefreshAccountAsync(AccountViewModel account)
    {
        account.IsRefreshing = true;
        try
        {
            // On failure Folders keeps its previous list and the error is recorded on the account
            // instead of thrown, for GetMail's status and the header row.
            account.Folders = await account.Mail.GetFoldersAsync(CancellationToken.None);
            account.Error = null;
        }
        catch (Exception ex)
        {
            account.Error = MailErrors.Describe(ex);
        }
        finally
        {
            account.IsRefreshing = false;
        }
    }

    [RelayCommand]
    private async Task GetMail()
    {
        // A timer tick during a slow check is skipped rather than queued behind it.
        if (_checking) return;
        _checking = true;
        IsBusy = true;
        StatusText = "Checking for new mail…";
        try
        {
            // All accounts refresh in parallel; ToList takes a copy, so adding or removing an
            // account meanwhile doesn't disturb the enumeration.
            await Task.WhenAll(Accounts.ToList().Select(RefreshAccountAsync));
            // Compared after the rebuild to see whether its selection change already started a
            // list load.
            int listed = _listVersion;
            RebuildMailboxes();
            // A rebuild that selected another mailbox has started its list already.
            if (_listVersion != listed) await _listLoad;
            else if (SelectedMailbox is { IsMailbox: true } && !_searching)
                await LoadMessagesAsync(reset: _listKey != SelectedMailbox.Key);
            // Only the first failing account is named; others appear on their header rows.
            var failed = Accounts.FirstOrDefault(a => a.Error is not null);
            StatusText = failed is not null
                ? failed.DisplayName + ": " + failed.Error
                : Accounts.Count == 0 ? "Add an account to get started." : "Checked at " + DateTime.Now.ToShortTimeString();
        }
        finally
        {
            _checking = false;
            IsBusy = false;
        }
    }

    // ---------------------------------------------------------------- selection and reading

    public void SetSelection(IReadOnlyList<MessageItemViewModel> items)
    {
        _selection = items;
        OnPropertyChanged(nameof(SelectedMessage));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(ReadToggleLabel));
        OnPropertyChanged(nameof(FlagToggleLabel));
        // Reply, the toggles and the move commands all depend on the selection, so their
        // can-execute state is refreshed.
        foreach (var command in SelectionCommands()) command.NotifyCanExecuteChanged();
        if (items.Count == 1)
        {
            // Not awaited; ShowMessageAsync catches its own errors.
            _ = ShowMessageAsync(items[0]);
        }
        else
        {
            // No message or several: the pending read is cancelled and the reader shows the count
            // instead.
            _readCts?.Cancel();
            Reader.Clear(items.Count);
        }
    }

    private IEnumerable<IRelayCommand> SelectionCommands() =>
        [ReplyCommand, ReplyAllCommand, ForwardCommand, ToggleReadCommand, ToggleFlagCommand,
            ArchiveCommand, JunkCommand, DeleteCommand];

    public void ShowMessagesPage() => Page = CompactPage.Messages;
    public void ShowMessagePage() => Page = CompactPage.Message;

    [RelayCommand]
    private void Back() => Page = Page == CompactPage.Message ? CompactPage.Messages : CompactPage.Mailboxes;

    [RelayCommand]
    private void ToggleNav() => IsNavCollapsed = !IsNavCollapsed;

    /// <summary>
    /// Remote content is allowed under the Always policy or for a trusted sender, matched without
    /// regard to case; an empty address is never trusted.
    /// </summary>
    public bool AllowsRemoteContentFrom(string address) =>
        _state.RemoteContent == RemoteContentPolicy.Always ||
        (address.Length > 0 && _state.TrustedSenders.Contains(address, StringComparer.OrdinalIgnoreCase));

    private RenderOptions OptionsFor(MessageItemViewModel item) => new()
    {
        AllowRemoteContent = _remoteAllowedFor == item.Key || AllowsRemoteContentFrom(item.Summary.FromAddress),
        Dark = _ui.IsDarkTheme,
    };

    private async Task ShowMessageAsync(MessageItemViewModel item)
    {
        _readCts?.Cancel();
        // The local copy keeps the checks below on this call's token after a later call replaces
        // _readCts.
        var cts = _readCts = new CancellationTokenSource();
        Reader.Begin(item);
        try
        {
            MimeMessage message = await item.Account.Mail.GetMessageAsync(item.Folder, item.Summary.Id, cts.Token);
            RenderOptions options = OptionsFor(item);
            // Rendering runs off the UI thread; the token only stops it from starting, hence the
            // check after it.
            RenderedMessage rendered = await Task.Run(() => MessageRenderer.Render(message, options), cts.Token);
            if (cts.IsCancellationRequested) return;
            Reader.Show(message, rendered);
            // A failed mark goes to the status line; the message stays shown.
            if (_state.MarkReadOnOpen && !item.IsRead)
                await RunAsync(() => SetReadAsync([item], true));
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Another message was chosen meanwhile.
        }
        catch (Exception ex)
        {
            // Failures of a read another selection has replaced are dropped.
            if (!cts.IsCancellationRequested) Reader.Fail(MailErrors.Describe(ex));
        }
    }

    /// <summary>Draws the shown message again, for a new remote-content choice or theme.</summary>
    public async Task RerenderAsync()
    {
        // Re-renders the message already downloaded; nothing is fetched again.
        if (Reader.Item is not { } item || Reader.Message is not { } message) return;
        RenderOptions options = OptionsFor(item);
        try
        {
            RenderedMessage rendered = await Task.Run(() => MessageRenderer.Render(message, options));
            // The reader may have moved to another message during rendering; then the result is
            // dropped.
            if (Reader.Item == item) Reader.Show(message, rendered);
        }
        catch (Exception ex)
        {
            Reader.Fail(MailErrors.Describe(ex));
        }
    }

    [RelayCommand]
    private Task LoadRemoteContent()
    {
        // Null with no message shown, which then matches nothing.
        _remoteAllowedFor = Reader.Item?.Key;
        return RerenderAsync();
    }

    [RelayCommand]
    private Task TrustSender()
    {
        string address = Reader.Item?.Summary.FromAddress ?? string.Empty;
        // Added only once; the list is saved and the shown message redrawn either way.
        if (address.Length > 0 && !_state.TrustedSenders.Contains(address, StringComparer.OrdinalIgnoreCase))
        {
            _state.TrustedSenders.Add(address);
            SaveNow();
        }
        return RerenderAsync();
    }

    [RelayCommand]
    private async Task OpenAttachment(AttachmentViewModel? attachment)
    {
        // Only attachments whose source is an AttachmentInfo can be opened or saved.
        if (attachment?.Source is not AttachmentInfo info) return;
        try { await _ui.OpenAttachmentAsync(info); }
        catch (Exception ex) { await _ui.AskAsync($"Couldn't open {info.FileName}", ex.Message, "OK"); }
    }

    [RelayCommand]
    private async Task SaveAttachment(AttachmentViewModel? attachment)
    {
        if (attachment?.Source is not AttachmentInfo info) return;
        try { await _ui.SaveAttachmentAsync(info); }
        catch (Exception ex) { await _ui.AskAsync($"Couldn't save {info.FileName}", ex.Message, "OK"); }
    }

    [RelayCommand]
    private async Task SaveAllAttachments()
    {
        // A copy of the list, saved one at a time, each with its own error dialog.
        foreach (AttachmentViewModel attachment in Reader.Attachments.ToList())
            await SaveAttachment(attachment);
    }

    // ---------------------------------------------------------------- accounts

    [RelayCommand]
    private async Task AddAccount()
    {
        var editor = new AccountEditorViewModel(_factory, null);
        // A cancelled editor or one with no result leaves everything unchanged.
        if (!await _ui.EditAccountAsync(editor) || editor.Result is not { } settings) return;
        // Saved before connecting, so an account that fails its first refresh is still kept.
        _state.Accounts.Add(settings);
        SaveNow();
        var account = new AccountViewModel(settings, _factory.Create(settings));
        Accounts.Add(account);
        await RefreshAccountAsync(account);
        // Built like RebuildMailboxes' folder keys so it selects that row.
        string? inbox = account.Folder(FolderRole.Inbox) is { } f ? settings.Id.ToString("N") + "/" + f.Id : null;
        // A first account opens on its inbox; later ones leave the current mailbox selected.
        RebuildMailboxes(Accounts.Count == 1 ? inbox : null);
        StatusText = account.Error is { } error ? account.DisplayName + ": " + error : string.Empty;
    }

    public async Task EditAccountAsync(AccountViewModel account)
    {
        var editor = new AccountEditorViewModel(_factory, account.Settings);
        if (!await _ui.EditAccountAsync(editor) || editor.Result is not { } settings) return;
        // Settings are replaced by id; the old mail object is disposed before its replacement is
        // built.
        int stateIndex = _state.Accounts.FindIndex(s => s.Id == settings.Id);
        if (stateIndex >= 0) _state.Accounts[stateIndex] = settings;
        SaveNow();
        await account.Mail.DisposeAsync();
        var replacement = new AccountViewModel(settings, _factory.Create(settings));
        int index = Accounts.IndexOf(account);
        if (index >= 0) Accounts[index] = replacement;
        await RefreshAccountAsync(replacement);
        RebuildMailboxes();
        // The replacement's rows are new objects, but a row with the same key skips the reload in
        // RebuildMailboxes, so the list is reloaded here from the new mail object.
        if (SelectedMailbox?.Account == replacement) await LoadMessagesAsync(reset: true);
    }

    public async Task RemoveAccountAsync(AccountViewModel account)
    {
        // Only the exact "Remove" answer continues.
        if (await _ui.AskAsync($"Remove “{account.DisplayName}”?",
                "Its settings and the mail kept on this computer are removed. Mail on the server stays.",
                "Remove", "Cancel") != "Remove")
            return;
        // Checked before removal, since afterwards the row's account is gone.
        bool wasShown = SelectedMailbox?.Account == account;
        _state.Accounts.RemoveAll(s => s.Id == account.Settings.Id);
        Accounts.Remove(account);
        SaveNow();
        await account.Mail.DisposeAsync();
        await _factory.ForgetAsync(account.Settings);
        // With the shown account removed, its key is no longer found and the first remaining
        // mailbox row is chosen.
        RebuildMailboxes(wasShown ? null : SelectedMailbox?.Key);
        // With no rows left the selection is null and no load clears the list, so it is cleared
        // here; the version bump makes any pending load drop its results.
        if (Mailboxes.Count == 0)
        {
            _listVersion++;
            _loaded.Clear();
            _paging.Clear();
            Messages.Clear();
            Reader.Clear();
        }
    }

    public Task MoveAccountAsync(AccountViewModel account, int delta)
    {
        int index = Accounts.IndexOf(account);
        int target = index + delta;
        // A delta of -1 moves up, +1 down; a move past either end, or an unknown account, does
        // nothing.
        if (index < 0 || target < 0 || target >= Accounts.Count) return Task.CompletedTask;
        Accounts.Move(index, target);
        // The saved list is reordered to the same index so the next start shows the same order.
        _state.Accounts.RemoveAll(s => s.Id == account.Settings.Id);
        _state.Accounts.Insert(target, account.Settings);
        SaveNow();
        RebuildMailboxes();
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task OpenSettings() => _ui.ShowSettingsAsync(new SettingsViewModel(this));

    // ---------------------------------------------------------------- files and links

    /// <summary>
    /// .eml files and mailto: links from the command line, a second start, or the system:
    /// links open a new message, files a message window.
    /// </summary>
    public async Task OpenFilesAsync(IReadOnlyList<string> files)
    {
        // Each entry is handled on its own: a listed error shows a dialog and the loop continues;
        // any other exception ends it.
        foreach (string file in files)
        {
            try
            {
                // mailto links are matched without regard to case and open a new message addressed
                // from the link.
                if (file.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                {
                    await ComposeToAsync(new Uri(file));
                    continue;
                }
                // The file is parsed off the UI thread; the window is shown before rendering so it
                // appears while the message is drawn.
                MimeMessage message = await Task.Run(() => MimeMessage.Load(file));
                var vm = new MessageFileViewModel(this, _ui, message, Path.GetFileName(file));
                _ui.ShowMessageFile(vm);
                await vm.RenderAsync();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException or UriFormatException)
            {
                await _ui.AskAsync($"Couldn't open {Path.GetFileName(file)}", ex.Message, "OK");
            }
        }
    }
}
