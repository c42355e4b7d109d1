using CommunityToolkit.Mvvm.Input;
using Mail.Core;
using MimeKit;

namespace Mail.ViewModels;

/// <summary>What the main window does to messages: compose, reply, flags, moves and search.</summary>
public sealed partial class MainWindowViewModel
{
    // ---------------------------------------------------------------- compose

    /// <summary>The account a new message comes from: the one being looked at, else the first.</summary>
    private AccountViewModel? DefaultAccount() =>
        SelectedMailbox?.Account ?? SelectedMessage?.Account ?? Accounts.FirstOrDefault();

    private async Task<AccountViewModel?> RequireAccountAsync()
    {
        if (DefaultAccount() is { } account) return account;
        if (await _ui.AskAsync("No mail account", "Add an account to send mail from.", "Add Account…", "Cancel") == "Add Account…")
            await AddAccount();
        return DefaultAccount();
    }

    private void ShowCompose(AccountViewModel from, Draft draft, ComposeMode mode) =>
        _ui.ShowCompose(new ComposeViewModel(this, _ui, Accounts, from, draft, mode));

    [RelayCommand]
    private async Task NewMessage()
    {
        if (await RequireAccountAsync() is not { } from) return;
        ShowCompose(from, MessageComposer.Create(ComposeMode.New, from.Settings, null), ComposeMode.New);
    }

    /// <summary>A new message filled in from a mailto: link.</summary>
    public async Task ComposeToAsync(Uri uri)
    {
        if (await RequireAccountAsync() is not { } from) return;
        MailtoLink link = MailtoLink.Parse(uri.OriginalString);
        Draft draft = MessageComposer.Create(ComposeMode.New, from.Settings, null);
        draft.To = link.To;
        draft.Cc = link.Cc;
        draft.Bcc = link.Bcc;
        draft.Subject = link.Subject;
        // The link's text goes above the signature.
        if (link.Body.Length > 0) draft.Body = link.Body + draft.Body;
        ShowCompose(from, draft, ComposeMode.New);
    }

    /// <summary>Reply or forward to a message opened from a file, from the default account.</summary>
    public async Task ComposeFromFileAsync(ComposeMode mode, MimeMessage message)
    {
        if (await RequireAccountAsync() is not { } from) return;
        ShowCompose(from, MessageComposer.Create(mode, from.Settings, message), mode);
    }

    /// <summary>The whole selected message: the one in the reader, or fetched.</summary>
    private async Task<MimeMessage?> FullMessageAsync(MessageItemViewModel item)
    {
        if (Reader.Item == item && Reader.Message is { } shown) return shown;
        try
        {
            return await item.Account.Mail.GetMessageAsync(item.Folder, item.Summary.Id, CancellationToken.None);
        }
        catch (Exception ex)
        {
            StatusText = MailErrors.Describe(ex);
            return null;
        }
    }

    private async Task RespondAsync(ComposeMode mode)
    {
        if (SelectedMessage is not { } item || await FullMessageAsync(item) is not { } message) return;
        ShowCompose(item.Account, MessageComposer.Create(mode, item.Account.Settings, message, item.Summary), mode);
    }

    private bool HasOneSelected => SelectedMessage is not null;

    [RelayCommand(CanExecute = nameof(HasOneSelected))]
    private Task Reply() => RespondAsync(ComposeMode.Reply);

    [RelayCommand(CanExecute = nameof(HasOneSelected))]
    private Task ReplyAll() => RespondAsync(ComposeMode.ReplyAll);

    [RelayCommand(CanExecute = nameof(HasOneSelected))]
    private Task Forward() => RespondAsync(ComposeMode.Forward);

    /// <summary>A double-clicked draft opens again for writing; other messages are left alone.</summary>
    public async void OpenDraft(MessageItemViewModel item)
    {
        if (item.Folder.Role != FolderRole.Drafts || await FullMessageAsync(item) is not { } message) return;
        ShowCompose(item.Account, MessageComposer.Create(ComposeMode.Draft, item.Account.Settings, message, item.Summary),
            ComposeMode.Draft);
    }

    public async Task OnSentAsync(AccountViewModel account, Draft draft, MimeMessage message)
    {
        StatusText = "Message sent.";
        // Recent addresses feed the compose suggestions: newest first, each once.
        foreach (string address in MessageComposer.Recipients(message).Reverse())
        {
            _state.RecentAddresses.RemoveAll(a => a.Equals(address, StringComparison.OrdinalIgnoreCase));
            _state.RecentAddresses.Insert(0, address);
        }
        if (_state.RecentAddresses.Count > 200)
            _state.RecentAddresses.RemoveRange(200, _state.RecentAddresses.Count - 200);
        SaveNow();
        try
        {
            if (draft.RepliedTo is { } original && account.FolderById(original.FolderId) is { } folder)
            {
                await account.Mail.SetAnsweredAsync(folder, original.Id, CancellationToken.None);
                foreach (var item in _loaded.Where(m => m.Summary.Id == original.Id && m.Folder.Id == folder.Id))
                    item.IsAnswered = true;
            }
            // A sent draft leaves the Drafts folder.
            if (draft.DraftId is { } draftId && account.Folder(FolderRole.Drafts) is { } drafts)
                await account.Mail.DeleteAsync(drafts, [draftId], CancellationToken.None);
        }
        catch (Exception ex)
        {
            StatusText = "Message sent. " + MailErrors.Describe(ex);
        }
        if (SelectedMailbox?.Account == account && SelectedMailbox.Folder?.Role is FolderRole.Sent or FolderRole.Drafts)
            await LoadMessagesAsync(reset: false);
    }

    public async Task OnDraftSavedAsync(AccountViewModel account)
    {
        StatusText = "Draft saved.";
        // A Drafts folder made by the first save appears in the pane.
        if (account.Folder(FolderRole.Drafts) is null)
        {
            await RefreshAccountAsync(account);
            RebuildMailboxes();
        }
        if (SelectedMailbox?.Account == account && SelectedMailbox.Folder?.Role == FolderRole.Drafts)
            await LoadMessagesAsync(reset: false);
    }

    // ---------------------------------------------------------------- flags, moves, delete

    /// <summary>The selection in groups that one server call can take.</summary>
    private static IEnumerable<IGrouping<(AccountViewModel Account, MailFolder Folder), MessageItemViewModel>> ByFolder(
        IEnumerable<MessageItemViewModel> items) => items.GroupBy(m => (m.Account, m.Folder));

    private async Task SetReadAsync(IReadOnlyList<MessageItemViewModel> items, bool read)
    {
        foreach (var group in ByFolder(items.Where(m => m.IsRead != read)))
        {
            await group.Key.Account.Mail.SetReadAsync(group.Key.Folder, group.Select(m => m.Summary.Id).ToList(), read,
                CancellationToken.None);
            foreach (var item in group)
            {
                item.IsRead = read;
                item.Summary.IsRead = read;
            }
            // The account's current folder, which the pane shows; a listed message may hold one
            // from before the last refresh.
            var folder = group.Key.Account.FolderById(group.Key.Folder.Id) ?? group.Key.Folder;
            folder.UnreadCount = Math.Max(0, folder.UnreadCount + (read ? -group.Count() : group.Count()));
        }
        UpdateUnread();
        OnPropertyChanged(nameof(ReadToggleLabel));
    }

    private async Task RunAsync(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex) { StatusText = MailErrors.Describe(ex); }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task ToggleRead()
    {
        var items = _selection.ToList();
        return RunAsync(async () =>
        {
            await SetReadAsync(items, items.Any(m => !m.IsRead));
            // Under the Unread filter a message marked read leaves the list; one read by opening
            // it stays until the list is shown again.
            if (Filter == MessageFilter.Unread) ApplyFilter();
        });
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task ToggleFlag()
    {
        var items = _selection.ToList();
        bool flag = items.Any(m => !m.IsFlagged);
        return RunAsync(async () =>
        {
            foreach (var group in ByFolder(items.Where(m => m.IsFlagged != flag)))
            {
                await group.Key.Account.Mail.SetFlaggedAsync(group.Key.Folder, group.Select(m => m.Summary.Id).ToList(), flag,
                    CancellationToken.None);
                foreach (var item in group)
                {
                    item.IsFlagged = flag;
                    item.Summary.IsFlagged = flag;
                }
            }
            OnPropertyChanged(nameof(FlagToggleLabel));
            if (Filter == MessageFilter.Flagged && !flag) ApplyFilter();
        });
    }

    /// <summary>Takes messages off the list once the server has moved or deleted them.</summary>
    private void Drop(IEnumerable<MessageItemViewModel> gone)
    {
        var set = gone.ToHashSet();
        _loaded.RemoveAll(set.Contains);
        foreach (var item in set)
        {
            var folder = item.Account.FolderById(item.Folder.Id) ?? item.Folder;
            if (_paging.TryGetValue(folder, out var p))
                _paging[folder] = (Math.Max(0, p.Offset - 1), Math.Max(0, p.Total - 1));
        }
        ApplyFilter();
        if (_selection.Any(set.Contains)) SetSelection([]);
    }

    /// <summary>Moves the selection to the folder each account names for <paramref name="role"/>.</summary>
    private async Task MoveToRoleAsync(FolderRole role, string label)
    {
        var items = _selection.ToList();
        foreach (var group in ByFolder(items))
        {
            if (group.Key.Account.Folder(role) is not { } destination)
            {
                StatusText = $"“{group.Key.Account.DisplayName}” has no {label} mailbox.";
                continue;
            }
            if (destination.Id == group.Key.Folder.Id) continue;
            await group.Key.Account.Mail.MoveAsync(group.Key.Folder, group.Select(m => m.Summary.Id).ToList(), destination,
                CancellationToken.None);
            Drop(group);
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task Archive() => RunAsync(() => MoveToRoleAsync(FolderRole.Archive, "Archive"));

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task Junk() => RunAsync(() => SelectedMailbox?.Folder?.Role == FolderRole.Junk
        ? MoveToRoleAsync(FolderRole.Inbox, "Inbox")
        : MoveToRoleAsync(FolderRole.Junk, "Junk"));

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task Delete()
    {
        var items = _selection.ToList();
        return RunAsync(async () =>
        {
            foreach (var group in ByFolder(items))
            {
                await group.Key.Account.Mail.DeleteAsync(group.Key.Folder, group.Select(m => m.Summary.Id).ToList(),
                    CancellationToken.None);
                Drop(group);
            }
        });
    }

    /// <summary>Where the selection can be moved: the other folders of its one account.</summary>
    public IEnumerable<MailFolder> MoveTargets()
    {
        var accounts = _selection.Select(m => m.Account).Distinct().ToList();
        if (accounts.Count != 1) return [];
        var from = _selection.Select(m => m.Folder.Id).ToHashSet();
        return accounts[0].Folders.Where(f => f.CanHoldMessages && !(from.Count == 1 && from.Contains(f.Id)));
    }

    public Task MoveToAsync(MailFolder destination)
    {
        var items = _selection.ToList();
        return RunAsync(async () =>
        {
            foreach (var group in ByFolder(items))
            {
                if (group.Key.Folder.Id == destination.Id) continue;
                await group.Key.Account.Mail.MoveAsync(group.Key.Folder, group.Select(m => m.Summary.Id).ToList(), destination,
                    CancellationToken.None);
                Drop(group);
            }
        });
    }

    // ---------------------------------------------------------------- search

    [RelayCommand]
    private async Task Search()
    {
        string query = SearchText.Trim();
        if (query.Length == 0)
        {
            await ClearSearch();
            return;
        }
        int version = ++_listVersion;
        _searching = true;
        IsLoadingList = true;
        try
        {
            var found = new List<MessageItemViewModel>();
            foreach (var (account, folder) in Sources())
            {
                var results = await account.Mail.SearchAsync(folder, query, 200, CancellationToken.None);
                found.AddRange(results.Select(s => Item(s, account, folder)));
            }
            if (version != _listVersion) return;
            _loaded.Clear();
            _loaded.AddRange(found.OrderByDescending(m => m.Summary.Date));
            ApplyFilter();
            StatusText = found.Count == 0 ? $"No messages match “{query}”." : $"{found.Count} found";
        }
        catch (Exception ex)
        {
            StatusText = MailErrors.Describe(ex);
        }
        finally
        {
            if (version == _listVersion) IsLoadingList = false;
            OnPropertyChanged(nameof(CanLoadMore));
        }
    }

    [RelayCommand]
    private async Task ClearSearch()
    {
        SearchText = string.Empty;
        if (!_searching) return;
        _searching = false;
        StatusText = string.Empty;
        await LoadMessagesAsync(reset: true);
    }
}
