using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Contacts.Core;
using Contacts.Core.VCard;
using Contacts.Services;
using IxvaRen;
using IOPath = System.IO.Path;

namespace Contacts.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject {

    [RelayCommand(CanExecute = nameof(CanMergeSelection))]
    Task MergeSelected() => MergeContactsAsync(SelectedContacts);

    /// <summary>One undo step for any number of sets: each set of duplicates merged into its best card and the
    /// others deleted, with groups pointed at the kept card and your own card followed to it. Sets that can't be
    /// saved are skipped and listed at the end.</summary>
    async Task MergeAsync(IReadOnlyList<IReadOnlyList<ContactItem>> sets) {
        IsBusy = true;
        List<(BookViewModel Book, string Href)> kept = [];
        List<string> skipped = [];
        int merged = 0;
        try {
            Card = null;
            // One undo puts every one of them back.
            await RecordAsync("Merge Cards", async () => {
                foreach (IReadOnlyList<ContactItem> set in sets) {
                    Status(sets.Count > 1 ? $"Merging {merged + skipped.Count + 1} of {sets.Count}…" : "Merging…");
                    if (await MergeOneAsync(set, skipped) is { } keptOne) {
                        kept.Add(keptOne);
                        merged++;
                    }
                }
            });
            // Counts the cards in every set, skipped ones too.
            int cards = sets.Sum(s => s.Count);
            // The named form is used only for one set that merged; otherwise the count of sets is
            // given, which can be zero when all were skipped.
            Status(sets.Count == 1 && merged == 1
                ? $"Merged {cards} cards into “{sets[0][0].Display}”."
                : "Merged " + Fmt.Count(merged, "set of duplicates", "sets of duplicates") + ".");
        } catch (AppException ex) {
            await _ui.AskAsync("Couldn't merge the cards", ex.Message, ["OK"]);
        } finally {
            IsBusy = false;
            // The first kept card is selected; if the filter hides it, the list is rebuilt without a selection.
            SelectedContacts = [.. kept.Select(k => k.Book.Contacts.FirstOrDefault(c => c.Stored.Href == k.Href)).OfType<ContactItem>().Take(1)];
            Refresh();
            if (SelectedContacts.Count == 0) RebuildList();
            NotifySelection();
        }
        // Shown after the finally block, so the list is already rebuilt and the busy state cleared
        // when the message appears. Eight lines at most are listed: with 11 skipped, 8 show and
        // "…and 3 more." follows.
        if (skipped.Count > 0)
            await _ui.AskAsync(Fmt.Count(skipped.Count, "card wasn't", "cards weren't") + " merged", string.Join("\n", skipped.Take(8))
                + (skipped.Count > 8 ? $"\n…and {skipped.Count - 8} more." : ""), ["OK"]);
    }

    /// <summary>Merges one set of cards into its best card and deletes the others, or adds why not to
    /// <paramref name="skipped"/>. Groups that held the others hold the kept card instead.</summary>
    async Task<(BookViewModel Book, string Href)?> MergeOneAsync(IReadOnlyList<ContactItem> cards, List<string> skipped) {
        BookViewModel book = cards[0].Book;
        ContactItem keeper = cards[Duplicates.PickKeeper([.. cards.Select(c => c.Data)])];
        List<ContactItem> others = [.. cards.Where(c => c != keeper)];
        ContactData merged = Duplicates.Merge(keeper.Data, others.Select(o => o.Data));
        // Checked before anything is written, so a skipped set leaves its cards and groups
        // untouched.
        if (book.Account.Account.CheckCanSave(merged) is { } problem) {
            skipped.Add(keeper.Display + ": " + problem);
            return null;
        }
        string href = keeper.Stored.Href;
        VCardDocument document = keeper.Card.Clone();
        // Written only when the merge changed something; otherwise the keeper's file and href stay
        // as they were.
        if (ContactWriter.Apply(document, merged, false))
            href = (await PutExistingAsync(book, keeper.Stored, document.Serialize())).Href;

        // Cards without a uid are left out, so an empty uid never matches, or removes, an empty
        // member entry in a group.
        HashSet<string> gone = [.. others.Select(o => o.NormalizedUid).Where(u => u.Length > 0)];
        foreach (ContactItem group in book.Groups.ToList())
            if (group.Data.MemberUids.Any(u => gone.Contains(ContactReader.NormalizeUid(u)))) {
                ContactData data = group.Data.Clone();
                data.MemberUids.RemoveAll(u => gone.Contains(ContactReader.NormalizeUid(u)));
                // Added only if missing, so a group that held both the keeper and a duplicate ends
                // up with the keeper once.
                if (!data.MemberUids.Any(u => ContactReader.NormalizeUid(u) == keeper.NormalizedUid)) data.MemberUids.Add(keeper.Data.Uid);
                VCardDocument groupCard = group.Card.Clone();
                if (ContactWriter.Apply(groupCard, data, false)) await PutExistingAsync(book, group.Stored, groupCard.Serialize());
            }
        // Worked out before the deletes, while the duplicates are still there to compare with your
        // card.
        bool wasMine = others.Any(IsMyCard);
        foreach (ContactItem other in others)
            await DeleteStoredAsync(book, other.Stored);
        if (wasMine) {
            // Your own card follows to the one that was kept.
            ContactItem? survived = book.Contacts.FirstOrDefault(c => c.Stored.Href == href);
            if (survived is not null) {
                _state.MyCard = survived.Key;
                // An empty uid is stored as null, so later lookups by uid don't match every card
                // without one.
                _state.MyCardUid = survived.NormalizedUid is { Length: > 0 } uid ? uid : null;
                SaveNow();
            }
        }
        return (book, href);
    }

    // ------------------------------------------------------------------
    // Moving and copying cards.
    // ------------------------------------------------------------------

    /// <summary>The address books the selection can move or copy to.</summary>
    public IReadOnlyList<BookViewModel> TransferTargets(IReadOnlyList<ContactItem> contacts) {
        // Only writable books, and only ones that hold at least one card outside the selection, so
        // a selection all in one book isn't offered its own book.
        return contacts.Count == 0 ? [] : [.. WritableBooks().Where(b => contacts.Any(c => c.Book != b))];
    }

    public async Task TransferAsync(IReadOnlyList<ContactItem> contacts, BookViewModel target, bool move, ContactItem? group = null) {
        // Group cards are never copied or moved; only individual cards go across.
        List<ContactItem> eligible = [.. contacts.Where(c => !c.IsGroup)];
        List<ContactItem> outside = [.. eligible.Where(c => c.Book != target)];
        List<ContactItem> inside = [.. eligible.Where(c => c.Book == target)];
        // A read-only address book takes no new cards, and cards in one can't be taken out of it, so moving them
        // is offered as a copy instead.
        if (target.IsReadOnly) { await _ui.AskAsync("Can't add cards here", target.FullName + " is read-only.", ["OK"]); return; }
        if (move && outside.Any(c => c.Book.IsReadOnly)) {
            if (await _ui.AskAsync("Copy instead?", "Some of these cards are in a read-only address book, so they can't "
                + "be moved from it, only copied.", ["Copy", "Cancel"]) != "Copy") return;
            move = false;
        }
        if (outside.Count == 0) {
            // Nothing needs copying, but it may still go in a new group: they're all already in this address book, so
            // adding them there is what the group needs. (And may already be in there, where this is a no-op.)
            if (group is not null && inside.Count > 0) await ChangeMembershipAsync(group, inside, join: true, undoable: false);
            return;
        }
        if (!await ConfirmLeaveCardAsync()) return;
        if (Card is { IsEditing: true }) CloseCard();
        string verb = move ? "Move" : "Copy";
        var made = new List<StoredCard>();
        var skipped = new List<string>();
        IsBusy = true;
        try {
            Card = null;
            // One undo puts them all back.
            await RecordAsync(outside.Count == 1 ? verb + " Card" : verb + " Cards", async () => {
                    // Copies come first, so a failure while removing leaves the cards in both
                    // places rather than in neither.
                    made = await CopyContactsAsync(outside, target, skipped);
                if (move) await RemoveContactsAsync(outside, skipped, group);
                else if (group is not null) {
                    // The copies join the group and the originals leave it; the leave isn't
                    // recorded on its own, since it's part of this same undo step.
                    await ChangeMembershipAsync(group, [.. target.Contacts.Where(c => made.Any(s => s.Href == c.Stored.Href))], join: true);
                    await ChangeMembershipAsync(group, outside, join: false, undoable: false);
                }
            });
            string destination = group is not null ? "“" + group.Display + "”" : target.FullName;
            Status($"{(move ? "Moved" : "Copied")} {(made.Count == 1 ? "“" + outside[0].Display + "”" : Fmt.Count(made.Count, "card", "cards"))} to {destination}.");
        } catch (AppException ex) {
            await _ui.AskAsync((move ? "Couldn't move the cards" : "Couldn't copy the cards"),
                (made.Count > 0 ? Fmt.Count(made.Count, "card was", "cards were") + " " + (move ? "moved" : "copied") + " before this happened; Undo puts them back.\n\n" : "") + ex.Message, ["OK"]);
        } finally {
            IsBusy = false;
            // The new cards are found by href in the target book; any it doesn't hold yet are
            // dropped.
            SelectedContacts = [.. made.Select(s => target.Contacts.FirstOrDefault(c => c.Stored.Href == s.Href)).OfType<ContactItem>()];
            Refresh();
            // Moving them somewhere the filter doesn't show leaves it without anything to show, the same as a merge.
            if (SelectedContacts.Count == 0 || !Rows.Any(r => r.Item?.Book == target)) {
                SelectedContacts = [];
                RebuildList();
            }
            NotifySelection();
        }
        if (skipped.Count > 0)
            await _ui.AskAsync((Fmt.Count(skipped.Count, "card wasn't", "cards weren't")) + " " + (move ? "moved" : "copied"),
                string.Join("\n", skipped.Take(8)) + (skipped.Count > 8 ? $"\n…and {skipped.Count - 8} more." : ""), ["OK"]);
    }

    // ------------------------------------------------------------------
    // Your own card.
    // ------------------------------------------------------------------

    /// <summary>The card marked as yours, if it's still there: by its own file, or, after a merge or an add on
    /// another device brought the address book's copy of it up, by its uid.</summary>
    public ContactItem? MyCardItem() {
        if (string.IsNullOrEmpty(_state.MyCard)) return null;
        ContactItem[] everyone = [.. AllContacts().Where(c => !c.IsGroup)];
        // The file key is tried first; the uid is the fallback once that file is gone.
        return everyone.FirstOrDefault(c => c.Key == _state.MyCard)
            ?? (string.IsNullOrEmpty(_state.MyCardUid) ? null : everyone.FirstOrDefault(c => c.NormalizedUid == _state.MyCardUid));
    }

    /// <summary>
    /// Calls MyCardItem on every check, which scans every card each time.
    /// </summary>
    public bool IsMyCard(ContactItem item) => MyCardItem() is { } me && me.Key == item.Key;

    bool CanMakeMyCard => SelectedContacts is [{ IsGroup: false } contact] && !IsMyCard(contact);

    [RelayCommand(CanExecute = nameof(CanMakeMyCard))]
    void MakeMyCard() {
        if (SelectedContacts is [{ IsGroup: false } contact]) MakeMyCard(contact);
    }

    /// <summary>Sets <paramref name="item"/> as your own card, wherever it is.</summary>
    public void MakeMyCard(ContactItem item) {
        _state.MyCard = item.Key;
        // Stored normalized, since MyCardItem compares it with NormalizedUid.
        _state.MyCardUid = ContactReader.NormalizeUid(item.Data.Uid) is { Length: > 0 } uid ? uid : null;
        SaveNow();
        RebuildList();
        Card?.NotifyIsMe();
        NotifySelection();
        Status($"“{item.Display}” is now your card.");
    }

    /// <summary>Selects your own card and makes sure you can see it: the search is cleared if the card wouldn't
    /// show up in it, and the source moves to all contacts if the one shown doesn't hold it.</summary>
    [RelayCommand]
    async Task GoToMyCard() {
        if (MyCardItem() is not { } me) {
            await _ui.AskAsync("You don't have a card yet", "Select your own card, then choose "
                + "Make This My Card (in the Card menu, or by right-clicking it).", ["OK"]);
            return;
        }
        if (!await ConfirmLeaveCardAsync()) return;
        if (Card is { IsEditing: true }) CloseCard();
        // The search is cleared only if it would hide the card; a matching search stays.
        if (IsSearching && !me.Matches(SearchText.Trim())) SearchText = string.Empty;
        // Falls back to all contacts when the shown source lacks the card; if no such source
        // exists, the selection is left as it is.
        if (!SourceContacts().Any(c => c.Key == me.Key)) SelectedSource = Sources.FirstOrDefault(s => s.Kind == SourceKind.All);
        SelectedContacts = [me];
        Card = null;
        RebuildList();
        NotifySelection();
    }

    // ------------------------------------------------------------------
    // Opening files on a double-click or dragging one onto the window.
    // ------------------------------------------------------------------

    public static bool IsVCardFile(string path) =>
        path.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".vcard", StringComparison.OrdinalIgnoreCase);

    /// <summary>Adds the vCard files among <paramref name="paths"/>, saying about any others rather than saying
    /// nothing happened: a file double-clicked on in the Finder opens this app, which leaves no other way to find out
    /// that it couldn't read it.</summary>
    public async Task OpenFilesAsync(IReadOnlyList<string> paths) {
        // Files dropped or opened while an earlier batch is still importing wait their turn
        // instead of importing alongside it.
        await _opening.WaitAsync();
        try {
            // Sorted by extension alone, ignoring case; a .vcf file that can't be read is left to
            // the import to report.
            List<string> cards = [.. paths.Where(IsVCardFile)];
            List<string> others = [.. paths.Where(p => !IsVCardFile(p))];
            if (others.Count > 0) await _ui.AskAsync(
                others.Count == 1 ? "Contacts can't open “" + IOPath.GetFileName(others[0]) + "”"
                                  : $"Contacts can't open {others.Count} of these files",
                "Contacts opens vCard files (.vcf), the cards other address books and apps export.", ["OK"]);
            if (cards.Count > 0) await ImportFilesAsync(cards);
        } finally {
            _opening.Release();
        }
    }

    // ------------------------------------------------------------------
    // Smart groups are kept locally, so their members and their count
    // are worked out here.
    // ------------------------------------------------------------------

    public static string SmartKey(SmartGroupDefinition group) => "smart/" + group.Id;

    Dictionary<SmartGroupDefinition, List<ContactItem>> SmartResults() {
        // Rules can depend on today's date, so the date is part of what the cached result is kept for.
        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        (int changes, int accounts, int groupsVersion, DateOnly date) = (BookViewModel.Changes, Accounts.Count, _smartGroupsVersion, today);
        if (_smartResults is not null && _smartResultsFor == (changes, accounts, groupsVersion, date))
            return _smartResults;
        List<(SmartGroupDefinition Group, Func<ContactData, SmartCardContext, bool> Test)> tests =
            [.. _state.SmartGroups.Select(g => (g, SmartRules.Compile(g)))];
        // Keyed by reference, so two definitions that compare equal still get separate lists;
        // lookups must use the same instance that is in _state.SmartGroups.
        var results = new Dictionary<SmartGroupDefinition, List<ContactItem>>(ReferenceEqualityComparer.Instance);
        // Every group gets an entry, even an empty one, so SmartMembers finds a list for each
        // defined group.
        foreach ((SmartGroupDefinition group, _) in tests) results[group] = [];
        if (tests.Count > 0) Evaluate((item, context) => {
            foreach ((SmartGroupDefinition group, Func<ContactData, SmartCardContext, bool> test) in tests)
                if (test(item.Data, context)) results[group].Add(item);
        }, today);
        _smartResults = results;
        _smartResultsFor = (changes, accounts, groupsVersion, date);
        return _smartResults;
    }

    /// <summary>Visits every card with a context that can tell its group memberships, so that the rules on them
    /// can be evaluated.</summary>
    void Evaluate(Action<ContactItem, SmartCardContext> visit, DateOnly today) {
        // One pass over every card, in every address book, then each query reads what it needs.
        Dictionary<string, HashSet<string>> members = new(StringComparer.Ordinal);
        foreach (BookViewModel book in AllBooks()) {
            // The trailing slash keeps one book's key from matching another book whose key starts
            // with the same text.
            string prefix = book.Key + "/";
            foreach (ContactItem item in book.Contacts)
                visit(item, new SmartCardContext(book.Key,
                       uid => uid.StartsWith(prefix, StringComparison.Ordinal) && members.GetOrAdd(uid, MembershipOf).Contains(item.Key), today));
        }
    }

    /// <summary>The cards in a smart group, from the cache.</summary>
    IReadOnlyList<ContactItem> SmartMembers(SmartGroupDefinition group) =>
        SmartResults().TryGetValue(group, out List<ContactItem>? members) ? members : [];

    int CountSmart(SmartGroupDefinition group) {
        // Unlike SmartMembers this skips the cache, so the editor can count a draft whose rules
        // aren't saved yet; each call is a full pass over every card.
        Func<ContactData, SmartCardContext, bool> test = SmartRules.Compile(group);
        int count = 0;
        Evaluate((item, context) => {
            if (test(item.Data, context)) count++;
        }, DateOnly.FromDateTime(DateTime.Today));
        return count;
    }

    [RelayCommand]
    Task NewSmartGroup() => CreateSmartGroupAsync(new SmartGroupDefinition {
        Name = "Untitled Smart Group", Rules = [new SmartRule()]
    });

    bool CanMakeSmartGroupFromSearch => IsSearching;

    [RelayCommand(CanExecute = nameof(CanMakeSmartGroupFromSearch))]
    Task NewSmartGroupFromSearch() {
        string needle = SearchText.Trim();
        return CreateSmartGroupAsync(new SmartGroupDefinition {
            Name = needle,
            Rules = [new SmartRule { Field = SmartField.AnyField, Operator = SmartOperator.Contains, Value = needle }]
        });
    }

    async Task CreateSmartGroupAsync(SmartGroupDefinition draft) {
        if (!await ConfirmLeaveCardAsync()) return;
        SmartGroupEditorViewModel editor = Editor(draft, isNew: true);
        if (!await _ui.EditSmartGroupAsync(editor)) return;
        SmartGroupDefinition made = editor.Result;
        _state.SmartGroups.Add(made);
        // Bumping the version makes the next SmartResults call recompute instead of returning the
        // cached lists.
        _smartGroupsVersion++;
        SaveNow();
        // Cleared so the new group's list isn't filtered by the search it may have been made from.
        if (IsSearching) SearchText = string.Empty;
        RebuildSources();
        if (Sources.FirstOrDefault(s => s.Key == SmartKey(made)) is { } source) SelectedSource = source;
        Status($"Made the smart group “{made.Name}”.");
    }

    public async Task EditSmartGroupAsync(SourceItem source) {
        if (source.SmartGroup is not { } smart) return;
        SmartGroupEditorViewModel editor = Editor(smart.Clone(), isNew: false);
        if (!await _ui.EditSmartGroupAsync(editor)) return;
        int index = _state.SmartGroups.FindIndex(g => g.Id == smart.Id);
        // The group can have been deleted while the editor was open; then the edit is dropped.
        if (index < 0) return;
        // The smart group being edited may be the one shown, whose list is about to change under the card.
        if (SelectedSource?.SmartGroup?.Id == smart.Id && !await LeaveCardForListChangeAsync()) return;
        _state.SmartGroups[index] = editor.Result;
        _smartGroupsVersion++;
        SaveNow();
        RebuildSources();
        RebuildList(true);
    }

    public async Task DeleteSmartGroupAsync(SourceItem source) {
        if (source.SmartGroup is not { } smart) return;
        if (await _ui.AskAsync($"Delete the smart group “{smart.Name}”?", "The cards in it aren't deleted.",
                ["Delete", "Cancel"]) != "Delete") return;
        // Asked after the delete is confirmed, so cancelling here leaves the group in place.
        if (SelectedSource?.SmartGroup?.Id == smart.Id && !await LeaveCardForListChangeAsync()) return;
        _state.SmartGroups.RemoveAll(g => g.Id == smart.Id);
        _smartGroupsVersion++;
        SaveNow();
        RebuildSources();
        RebuildList();
        Status($"Deleted the smart group “{smart.Name}”.");
    }

    /// <summary>Confirms leaving the card and closes the editor: for changes to the list the card is shown in,
    /// such as editing or deleting the smart group being shown.</summary>
    async Task<bool> LeaveCardForListChangeAsync() {
        if (!await ConfirmLeaveCardAsync()) return false;
        if (Card is { IsEditing: true }) CloseCard();
        return true;
    }

    SmartGroupEditorViewModel Editor(SmartGroupDefinition group, bool isNew) {
        // Book names are added to group labels only when there's more than one book, so groups
        // with the same name can be told apart.
        bool several = AllBooks().Count() > 1;
        List<Choice<string>> groups = [.. AllBooks().SelectMany(b => b.Groups.Select(g =>
                new Choice<string>(g.Key, several ? g.Display + " – " + b.FullName : g.Display))).OrderBy(c => c.Label, StringComparer.CurrentCultureIgnoreCase)];
        List<Choice<string>> books = [.. AllBooks().Select(b => new Choice<string>(b.Key, b.FullName))];
        return new SmartGroupEditorViewModel(group, isNew, CountSmart, groups, books);
    }

    /// <summary>
    /// Undo is off while an undo is running or a card is being edited, so one can't run underneath
    /// the other.
    /// </summary>
    public bool CanUndo => _undo.Count > 0 && !_undoing && Card is not { IsEditing: true };
}
