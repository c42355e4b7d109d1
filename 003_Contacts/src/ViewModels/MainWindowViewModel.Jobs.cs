using System.Diagnostics;
using System.IO;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Contacts.Core;
using Contacts.Core.Accounts;
using Contacts.Core.VCard;
using IxvaRen;
using IOPath = System.IO.Path;

namespace Contacts.ViewModels;

/// <summary>The members the window, the card and the dialogs call on the main view model that the
/// other parts leave out: saving a card, accounts, groups, import and export, and the compact
/// layout's pages.</summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    [RelayCommand]
    private Task NewContact() => AddContactAsync();

    /// <summary>Writes the card: a new one is created in its book, an existing one has the changes
    /// applied to its own text. A refusal or a failed write is shown on the card, which stays open.</summary>
    private async Task<bool> SaveCardNowAsync(ContactCardViewModel card, ContactData data, bool reselect)
    {
        BookViewModel book = card.Item?.Book ?? card.Book;
        if (book.Account.Account.CheckCanSave(data) is { } why)
        {
            card.Error = why;
            return false;
        }
        card.IsSaving = true;
        try
        {
            StoredCard saved;
            if (card.IsNew || card.Item is null)
            {
                VCardDocument document = ContactWriter.Create(data);
                saved = await PutNewAsync(book, book.Account.Account.NewHref(book.Info, data.Uid), document.Serialize());
                if (card.TargetGroup is { } group && book.Find(saved) is { } made)
                    await ChangeMembershipAsync(group, [made], join: true);
            }
            else
            {
                ContactItem item = card.Item;
                VCardDocument document = item.Card.Clone();
                ContactWriter.Apply(document, data);
                saved = await PutExistingAsync(book, item.Stored, document.Serialize());
            }
            if (book.Contacts.FirstOrDefault(c => c.Stored.Href == saved.Href) is not { } now)
            {
                card.Error = "The card was saved, but Contacts couldn't read it back.";
                return false;
            }
            card.Saved(now);
            SelectedContacts = [now];
            NotifyEditingChanged();
            RebuildSources();
            RebuildList(false, reselect);
            NotifySelection();
            Status("Saved “" + now.Display + "”.");
            return true;
        }
        catch (AppException ex)
        {
            card.Error = ex.Message;
            return false;
        }
        finally { card.IsSaving = false; }
    }

    // Accounts

    /// <summary>Keeps what the editor signed in with under the keys the account reads them from.</summary>
    private void StoreSecrets(AccountEditorViewModel editor, Guid id)
    {
        if (!string.IsNullOrEmpty(editor.Password)) _factory.Secrets.Set(SecretKeys.Password(id), editor.Password);
        if (editor.RefreshToken is { } token) _factory.Secrets.Set(SecretKeys.RefreshToken(id), token);
        if (editor.ClientSecretToSave is { } secret) _factory.Secrets.Set(SecretKeys.ClientSecret(id), secret);
    }

    [RelayCommand]
    private async Task AddAccount()
    {
        AccountEditorViewModel editor = new(_factory, null);
        if (!await _ui.EditAccountAsync(editor)) return;
        AccountSettings settings = editor.Settings;
        StoreSecrets(editor, settings.Id);
        _state.Accounts.Add(settings);
        AccountViewModel account = AddAccountViewModel(settings);
        SaveNow();
        RebuildSources();
        await SyncAsync(account);
        Status(account.HasError ? account.DisplayName + ": " + account.Error : "Added " + account.DisplayName + ".", account.HasError);
    }

    public async Task EditAccountAsync(AccountViewModel account)
    {
        AccountEditorViewModel editor = new(_factory, account.Settings)
        {
            SavedPassword = _factory.Secrets.Get(SecretKeys.Password(account.Settings.Id)),
        };
        if (!await _ui.EditAccountAsync(editor)) return;
        editor.ApplyTo(account.Settings);
        StoreSecrets(editor, account.Settings.Id);
        account.Account = _factory.Create(account.Settings);
        account.NotifyNameChanged();
        SaveNow();
        await SyncAsync(account);
        // The status line still shows the failure that sent the user here (an expired sign-in, say).
        Status(account.HasError ? account.DisplayName + ": " + account.Error : string.Empty, account.HasError);
    }

    public async Task RemoveAccountAsync(AccountViewModel account)
    {
        if (account.IsLocal) return;
        if (await _ui.AskAsync("Remove “" + account.DisplayName + "”?",
                "Its cards are removed from this computer. They stay on the server.", "Remove", "Cancel") != "Remove") return;
        if (!await ConfirmLeaveCardAsync()) return;
        if (Card?.Book.Account == account || Card?.IsEditing == true) Card = null;
        await account.Gate.WaitAsync();
        try
        {
            try { _store.DeleteAccountData(account.Settings.Id); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Trace.WriteLine($"Couldn't delete the data of {account.DisplayName}: {ex.Message}"); }
            _factory.Secrets.RemovePrefix(SecretKeys.Prefix(account.Settings.Id));
            if (account.Settings.Kind == AccountKind.OAuthMicrosoft && _factory.Microsoft is { } microsoft)
            {
                try { await microsoft.SignOutAsync(account.Settings); }
                catch (Exception ex) when (ex is AppException or IOException) { Trace.WriteLine($"Couldn't sign out of {account.DisplayName}: {ex.Message}"); }
            }
        }
        finally { account.Gate.Release(); }
        HashSet<string> keys = [.. account.Books.Select(b => b.Key)];
        _undo.RemoveAll(step => step.Changes.Any(change => keys.Contains(change.BookKey)));
        _redo.RemoveAll(step => step.Changes.Any(change => keys.Contains(change.BookKey)));
        NotifyUndo();
        if (_state.DefaultBook is { } book && keys.Contains(book)) _state.DefaultBook = null;
        _state.Accounts.Remove(account.Settings);
        Accounts.Remove(account);
        SelectedContacts = [.. SelectedContacts.Where(c => c.Book.Account != account)];
        SaveNow();
        RebuildSources();
        RebuildList(true, true);
        NotifySelection();
        Status("Removed " + account.DisplayName + ".");
    }

    public void MoveAccount(AccountViewModel account, int delta)
    {
        int from = Accounts.IndexOf(account), to = from + delta;
        if (from < 0 || to < 0 || to >= Accounts.Count) return;
        Accounts.Move(from, to);
        _state.Accounts.Remove(account.Settings);
        _state.Accounts.Insert(Math.Min(to, _state.Accounts.Count), account.Settings);
        SaveNow();
        RebuildSources();
    }

    // Groups

    /// <summary>The groups of the one address book the cards share, by name; none when they are in several.</summary>
    public IReadOnlyList<ContactItem> GroupsFor(IReadOnlyList<ContactItem> items)
        => items.Count > 0 && items.All(i => i.Book == items[0].Book)
            ? [.. items[0].Book.Groups.OrderBy(g => g.Display, StringComparer.CurrentCultureIgnoreCase)]
            : [];

    public async Task NewGroupAsync(IReadOnlyList<ContactItem>? members = null, BookViewModel? into = null)
    {
        BookViewModel? book = into ?? (members is { Count: > 0 } ? members[0].Book : GroupBook());
        if (book is not { SupportsGroups: true })
        {
            await _ui.AskAsync("Can't make a group here", "Groups need an address book that can be written to and keeps groups.", "OK");
            return;
        }
        string? name = (await _ui.PromptAsync("New Group", "The group goes in " + book.FullName + ".", "Untitled Group", "Create"))?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        ContactData data = new() { IsGroup = true, GroupName = name };
        data.MemberUids.AddRange((members ?? []).Where(m => !m.IsGroup && m.Book == book).Select(m => m.Data.Uid));
        IsBusy = true;
        try
        {
            VCardDocument document = ContactWriter.Create(data);
            StoredCard saved = await RecordAsync("New Group",
                () => PutNewAsync(book, book.Account.Account.NewHref(book.Info, data.Uid), document.Serialize()));
            RebuildSources();
            if (Sources.FirstOrDefault(s => s.Kind == SourceKind.Group && s.Book == book && s.Group?.Stored.Href == saved.Href) is { } source)
                SelectedSource = source;
            Status("Made the group “" + name + "”.");
        }
        catch (AppException ex) { await _ui.AskAsync("Couldn't make the group", ex.Message, "OK"); }
        finally { IsBusy = false; }
    }

    public async Task RenameGroupAsync(SourceItem source)
    {
        if (source is not { Group: { } group, Book: { } book }) return;
        string? name = (await _ui.PromptAsync("Rename Group", "Enter a new name for the group.", group.Display, "Rename"))?.Trim();
        if (string.IsNullOrEmpty(name) || name == group.Data.GroupName) return;
        ContactData data = group.Data.Clone();
        data.GroupName = name;
        VCardDocument document = group.Card.Clone();
        ContactWriter.Apply(document, data);
        try { await RecordAsync("Rename Group", () => PutExistingAsync(book, group.Stored, document.Serialize())); }
        catch (AppException ex) { await _ui.AskAsync("Couldn't rename the group", ex.Message, "OK"); }
        RebuildSources();
    }

    public async Task DeleteGroupAsync(SourceItem source)
    {
        if (source is not { Group: { } group, Book: { } book }) return;
        if (await _ui.AskAsync("Delete the group “" + group.Display + "”?", "The cards in it aren't deleted.", "Delete", "Cancel") != "Delete") return;
        try { await RecordAsync("Delete Group", () => DeleteStoredAsync(book, group.Stored)); }
        catch (AppException ex) { await _ui.AskAsync("Couldn't delete the group", ex.Message, "OK"); }
        RebuildSources();
        RebuildList(true, true);
    }

    /// <summary>Puts cards in a group or takes them out. Only cards of the group's own address book
    /// can be members. Run on its own it is one undo step; inside another step it joins it.</summary>
    public async Task ChangeMembershipAsync(ContactItem group, IReadOnlyList<ContactItem> contacts, bool join, bool undoable = true)
    {
        // An earlier write in the same step replaces the group's item, so the current one is used.
        group = group.Book.Groups.FirstOrDefault(g => g.Stored.Href == group.Stored.Href) ?? group;
        List<ContactItem> cards = [.. contacts.Where(c => !c.IsGroup && c.Book == group.Book && c.NormalizedUid.Length > 0)];
        ContactData data = group.Data.Clone();
        if (join)
        {
            foreach (ContactItem card in cards)
                if (!data.MemberUids.Any(u => ContactReader.NormalizeUid(u) == card.NormalizedUid)) data.MemberUids.Add(card.Data.Uid);
        }
        else
        {
            HashSet<string> gone = [.. cards.Select(c => c.NormalizedUid)];
            data.MemberUids.RemoveAll(u => gone.Contains(ContactReader.NormalizeUid(u)));
        }
        VCardDocument document = group.Card.Clone();
        if (!ContactWriter.Apply(document, data)) return;
        bool alone = _recording is null;
        try
        {
            Task Write() => PutExistingAsync(group.Book, group.Stored, document.Serialize());
            if (undoable) await RecordAsync(join ? "Add to Group" : "Remove from Group", Write);
            else await Write();
            if (alone) Status((join ? "Added " : "Removed ") + Fmt.Count(cards.Count, "card", "cards") + (join ? " to “" : " from “") + group.Display + "”.");
        }
        catch (AppException ex) when (alone)
        {
            await _ui.AskAsync("Couldn't change the group", ex.Message, "OK");
        }
        if (alone)
        {
            RebuildSources();
            RebuildList();
        }
    }

    // Copying and moving cards

    /// <summary>Copies the cards into <paramref name="target"/>, each with a UID the book doesn't hold yet.
    /// A card the target can't keep is taken out of <paramref name="cards"/> and said about in
    /// <paramref name="skipped"/>, so it is neither copied nor removed.</summary>
    private async Task<List<StoredCard>> CopyContactsAsync(List<ContactItem> cards, BookViewModel target, List<string> skipped)
    {
        List<StoredCard> made = [];
        HashSet<string> existing = [.. target.Contacts.Concat(target.Groups).Select(c => c.NormalizedUid)];
        foreach (ContactItem original in cards.ToList())
        {
            await FetchPhotoIfNeededAsync(original);
            ContactItem current = original.Book.Contacts.FirstOrDefault(c => c.Stored.Href == original.Stored.Href) ?? original;
            VCardDocument card = current.Card.Clone();
            ContactData data = current.Data.Clone();
            if (target.Account.Account.CheckCanSave(data) is { } error)
            {
                skipped.Add(current.Display + ": " + error);
                cards.Remove(original);
                continue;
            }
            TakeFreshUid(card, data, existing);
            ContactWriter.Apply(card, data, false);
            made.Add(await PutNewAsync(target, target.Account.Account.NewHref(target.Info, data.Uid), card.Serialize()));
        }
        return made;
    }

    /// <summary>Gives a card without a UID, or with one already in <paramref name="taken"/>, a new one, and
    /// adds its UID to <paramref name="taken"/>, so two cards of one batch don't share a UID either.</summary>
    private static void TakeFreshUid(VCardDocument card, ContactData data, HashSet<string> taken)
    {
        if (string.IsNullOrWhiteSpace(data.Uid) || taken.Contains(ContactReader.NormalizeUid(data.Uid)))
        {
            data.Uid = Guid.NewGuid().ToString().ToUpperInvariant();
            card.SetText("UID", data.Uid);
        }
        taken.Add(ContactReader.NormalizeUid(data.Uid));
    }

    /// <summary>Deletes the originals of cards that were moved; the copies this step made in the
    /// group's book join <paramref name="group"/>.</summary>
    private async Task RemoveContactsAsync(List<ContactItem> cards, List<string> skipped, ContactItem? group)
    {
        foreach (ContactItem original in cards)
        {
            ContactItem current = original.Book.Contacts.FirstOrDefault(c => c.Stored.Href == original.Stored.Href) ?? original;
            await DeleteStoredAsync(current.Book, current.Stored);
        }
        if (group is null || _recording is not { } step) return;
        HashSet<string> made = [.. step.Where(c => c.Before is null && c.BookKey == group.Book.Key && c.After is not null).Select(c => c.After!.Href)];
        await ChangeMembershipAsync(group, [.. group.Book.Contacts.Where(c => made.Contains(c.Stored.Href))], join: true);
    }

    private void ReportError(Exception error) => Status(error.Message, true);

    /// <summary>The keys of the cards being dragged.</summary>
    public IEnumerable<string> PickListFor(IReadOnlyList<ContactItem> items) => items.Select(i => i.Key);

    // Merging

    public bool CanMergeSelection => CanMerge(SelectedContacts);

    /// <summary>Two or more cards, none a group, all in one address book that can be written to.</summary>
    public static bool CanMerge(IReadOnlyList<ContactItem> items)
        => items.Count > 1 && items.All(i => !i.IsGroup && i.Book == items[0].Book) && !items[0].Book.IsReadOnly;

    public Task MergeContactsAsync(IReadOnlyList<ContactItem> items) => CanMerge(items) ? MergeAsync([items]) : Task.CompletedTask;

    [RelayCommand]
    private Task LookForDuplicates() => FindDuplicatesAsync();

    /// <summary>Looks for cards that are the same person in each writable address book, or in one,
    /// and merges them once asked.</summary>
    public async Task FindDuplicatesAsync(BookViewModel? book = null)
    {
        List<BookViewModel> books = book is null ? [.. WritableBooks()] : [book];
        List<IReadOnlyList<ContactItem>> sets = [.. books.SelectMany(b => Duplicates.Find(b.Contacts, c => c.Data)).Select(s => s.Cards)];
        if (sets.Count == 0)
        {
            await _ui.AskAsync("No duplicates found", "No two cards look like the same person.", "OK");
            return;
        }
        string list = string.Join("\n", sets.Take(8).Select(s => string.Join(", ", s.Select(c => c.Display))))
            + (sets.Count > 8 ? $"\n…and {sets.Count - 8} more." : "");
        if (await _ui.AskAsync("Merge " + Fmt.Count(sets.Count, "set of duplicates", "sets of duplicates") + "?", list, "Merge", "Cancel") != "Merge") return;
        if (!await ConfirmLeaveCardAsync()) return;
        await MergeAsync(sets);
    }

    // Import and export

    [RelayCommand]
    private async Task Import()
    {
        IReadOnlyList<string> paths = await _ui.PickVCardFilesAsync();
        if (paths.Count > 0) await OpenFilesAsync(paths);
    }

    /// <summary>Adds the cards in the files to an address book, as one undo step. A card whose UID the
    /// book already holds gets a new one, so nothing there is overwritten.</summary>
    public async Task ImportFilesAsync(IReadOnlyList<string> paths)
    {
        List<VCardDocument> cards = [];
        List<string> problems = [];
        foreach (string path in paths)
        {
            try
            {
                List<VCardDocument> found = VCardParser.Parse(await File.ReadAllTextAsync(path));
                if (found.Count == 0) problems.Add(IOPath.GetFileName(path) + ": there's no vCard in it.");
                cards.AddRange(found);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or VCardFormatException)
            {
                problems.Add(IOPath.GetFileName(path) + ": " + ex.Message);
            }
        }
        if (cards.Count > 0)
        {
            await ImportCardsAsync(cards, problems);
            return;
        }
        if (problems.Count > 0)
            await _ui.AskAsync(Fmt.Count(problems.Count, "file couldn't", "files couldn't") + " be imported",
                string.Join("\n", problems.Take(8)) + (problems.Count > 8 ? $"\n…and {problems.Count - 8} more." : ""), "OK");
    }

    /// <summary>Puts the cards in the default or a chosen address book, then says what couldn't be imported, the
    /// files' <paramref name="problems"/> included. With no book to put them in, or the choice cancelled, nothing is imported.</summary>
    private async Task ImportCardsAsync(List<VCardDocument> cards, List<string> problems)
    {
        List<BookViewModel> books = [.. WritableBooks()];
        BookViewModel? book = DefaultBook();
        if (book is null)
        {
            await _ui.AskAsync("No address book to add to", "All your address books are read-only. Add an account, or use Local Contacts.", "OK");
            return;
        }
        if (books.Count > 1)
            book = await _ui.ChooseBookAsync("Import " + Fmt.Count(cards.Count, "card", "cards"),
                "Choose the address book the cards go in.", books, book, "Import");
        if (book is null || !await ConfirmLeaveCardAsync()) return;
        if (Card is { IsEditing: true }) CloseCard();
        HashSet<string> existing = [.. book.Contacts.Concat(book.Groups).Select(c => c.NormalizedUid)];
        List<StoredCard> made = [];
        IsBusy = true;
        try
        {
            await RecordAsync(cards.Count == 1 ? "Import Card" : "Import Cards", async () =>
            {
                foreach (VCardDocument card in cards)
                {
                    ContactData data = ContactReader.Read(card);
                    if (book.Account.Account.CheckCanSave(data) is { } why)
                    {
                        problems.Add(ContactNames.Display(data, NameOrder) + ": " + why);
                        continue;
                    }
                    TakeFreshUid(card, data, existing);
                    made.Add(await PutNewAsync(book, book.Account.Account.NewHref(book.Info, data.Uid), card.Serialize()));
                }
            });
            Status("Imported " + Fmt.Count(made.Count, "card", "cards") + " into " + book.FullName + ".");
        }
        catch (AppException ex) { problems.Add(ex.Message); }
        finally
        {
            IsBusy = false;
            SelectedContacts = [.. made.Select(s => book.Contacts.FirstOrDefault(c => c.Stored.Href == s.Href)).OfType<ContactItem>()];
            Card = null;
            Refresh();
            NotifySelection();
        }
        if (problems.Count > 0)
            await _ui.AskAsync(Fmt.Count(problems.Count, "card or file wasn't", "cards or files weren't") + " imported",
                string.Join("\n", problems.Take(8)) + (problems.Count > 8 ? $"\n…and {problems.Count - 8} more." : ""), "OK");
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private Task ExportSelected()
        => ExportAsync(SelectedContacts, SelectedContacts.Count == 1 ? SelectedContacts[0].Display : "Contacts");

    /// <summary>Exports every card of a source: the one right-clicked, or the one shown.</summary>
    public Task ExportSourceAsync(SourceItem? source = null)
        => ExportAsync([.. SourceContacts(source)], (source ?? SelectedSource)?.Title ?? "Contacts");

    private async Task ExportAsync(IReadOnlyList<ContactItem> items, string name)
    {
        if (items.Count == 0)
        {
            await _ui.AskAsync("Nothing to export", "There are no cards here.", "OK");
            return;
        }
        string file = string.Concat(name.Split(IOPath.GetInvalidFileNameChars())).Trim();
        if (await _ui.SaveVCardAsync((file.Length == 0 ? "Contacts" : file) + ".vcf", VCardWriter.WriteAll(items.Select(i => i.Card))))
            Status("Exported " + Fmt.Count(items.Count, "card", "cards") + ".");
    }

    // The compact layout: one pane at a time, from the groups to the list to the card

    public bool ShowsNav => IsCompact ? Page == CompactPage.Sources : !IsNavCollapsed;
    public bool ShowsList => !IsCompact || Page == CompactPage.List;
    public bool ShowsCardPane => !IsCompact || Page == CompactPage.Card;
    public bool ShowsBack => IsCompact && Page != CompactPage.Sources;
    public bool ShowsSearch => !IsCompact || Page != CompactPage.Card;
    public Thickness CardMargin => IsCompact ? new Thickness(8) : new Thickness(0, 12, 12, 12);
    public string BackLabel => Page == CompactPage.Card ? ListTitle : "Groups";

    [RelayCommand]
    private async Task Back()
    {
        if (Page == CompactPage.Card)
        {
            if (!await ConfirmLeaveCardAsync()) return;
            if (Card is { IsEditing: true }) CloseCard();
            Page = CompactPage.List;
        }
        else if (Page == CompactPage.List) Page = CompactPage.Sources;
    }

    public void ShowCardPage()
    {
        if (IsCompact) Page = CompactPage.Card;
    }

    public void ShowListPage()
    {
        if (IsCompact) Page = CompactPage.List;
    }

    /// <summary>On opening, your own card is selected when the list shows it, or else the first card.</summary>
    public void SelectMyCard()
    {
        ContactItem? pick = MyCardItem() is { } me && Rows.Any(r => r.Item?.Key == me.Key)
            ? me : Rows.FirstOrDefault(r => r.Item is not null)?.Item;
        if (pick is not null) SelectionRequested?.Invoke([pick], true);
    }

    /// <summary>The keys of the cards in the group whose key is given.</summary>
    private HashSet<string> MembershipOf(string groupKey)
    {
        foreach (BookViewModel book in AllBooks())
            if (book.Groups.FirstOrDefault(g => g.Key == groupKey) is { } group)
                return [.. book.Members(group).Select(c => c.Key)];
        return [];
    }
}

internal static class DictionaryExtensions
{
    public static TValue GetOrAdd<TKey, TValue>(this Dictionary<TKey, TValue> map, TKey key, Func<TKey, TValue> make) where TKey : notnull
    {
        if (!map.TryGetValue(key, out TValue? value)) map[key] = value = make(key);
        return value;
    }
}
