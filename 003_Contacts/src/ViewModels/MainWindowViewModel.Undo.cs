using System.Collections;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxvaRen;
using Contacts.Core;
using Contacts.Core.VCard;

namespace Contacts.ViewModels;

/// <summary>The single window's view model. It never touches a visual element, and it knows nothing of dialogs or of any particular window: what it needs asking is asked through the <see cref="Services.IUiServices"/> the window supplies. The window itself is three panes — the navigation, the list, and the card — and which of them are shown, and whether the card is open, is all in here: the UI owns what the screen looks like, the core owns what is true.</summary>
public sealed partial class MainWindowViewModel : ObservableObject
{
    partial void OnIsNavCollapsedChanged(bool value)
        => OnPropertyChanged(nameof(ShowsNav));

    /// <summary>A new source rebuilds the list; one that can't be chosen is reverted, and an open card with unsaved edits asks first.</summary>
    partial void OnSelectedSourceChanged(SourceItem? oldValue, SourceItem? newValue)
    {
        // Setting the source from code would re-enter here; these flags stop the revert and the
        // source rebuild from triggering another list rebuild.
        if (_revertingSource || _rebuildingSources) return;
        if (newValue is not null && !newValue.IsSelectable) {
            Revert(oldValue);
            return;
        }
        // Unsaved edits are asked about first; the switch then happens, or not, after the answer.
        if (Card is { IsEditing: true, IsDirty: true }) {
            _ = ChangeSourceAfterAskingAsync(oldValue, newValue);
            return;
        }
        if (Card is { IsEditing: true }) {
            CloseCard();
        }
        RebuildList(true, true);
        SaveNow();
        OnPropertyChanged(nameof(ListTitle));
        OnPropertyChanged(nameof(BackLabel));
    }

    /// <summary>In the compact layout, closing the card goes back to the list.</summary>
    partial void OnCardChanged(ContactCardViewModel? value)
    {
        // A multiple selection keeps the card page, since clearing the card there does not mean it
        // was closed.
        if (IsCompact && Page == CompactPage.Card && value is null && !IsMultipleSelection) {
            Page = CompactPage.List;
        }
    }

    /// <summary>Typing a search in the compact layout's navigation page moves to the list.</summary>
    partial void OnSearchTextChanged(string value)
    {
        // Only a non-empty search moves pages, so clearing the box stays on the navigation page.
        if (IsCompact && Page == CompactPage.Sources && value.Length > 0) {
            Page = CompactPage.List;
        }
        RebuildList(true, true);
        NewSmartGroupFromSearchCommand.NotifyCanExecuteChanged();
    }

    // -------- undo and redo

    /// <summary>The most recent changes that can be undone, newest last.</summary>
    private readonly List<UndoStep> _undo = [];
    /// <summary>The changes that have been undone and could be done again; emptied whenever a new change is made.</summary>
    private readonly List<UndoStep> _redo = [];

    public bool CanRedo => _redo.Count > 0 && !_undoing && Card?.IsEditing != true;

    public string UndoTitle => _undo.Count > 0 ? "Undo " + _undo[^1].Name : "Undo";

    public string RedoTitle => _redo.Count > 0 ? "Redo " + _redo[^1].Name : "Redo";

    /// <summary>Raised whenever what can be undone or redone changes.</summary>
    public event Action? UndoChanged;

    private void NotifyUndo()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        OnPropertyChanged(nameof(UndoTitle));
        OnPropertyChanged(nameof(RedoTitle));
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        UndoChanged?.Invoke();
    }

    /// <summary>One undoable step: its name, as shown in the menu, and the cards it wrote.</summary>
    private sealed record UndoStep(string Name, IReadOnlyList<CardChange> Changes);
    /// <summary>One card of the step, as it was and as it is now.</summary>
    private sealed class CardChange(string bookKey, CardState? before, CardState? after)
    {
        public string BookKey { get; } = bookKey;
        public CardState? Before { get; set; } = before;
        public CardState? After { get; set; } = after;
    }
    /// <summary>One contact's card: where it is, which version of it that was, and its exact text.</summary>
    private sealed record CardState(string Href, string? ETag, string Vcf);

    /// <summary>The card writes of the step being recorded; set only while one is.</summary>
    private List<CardChange>? _recording;
    /// <summary>Records the card writes <paramref name="action"/> makes as one step. Inside another recording, or while a step is being put back, it just runs the action.</summary>
    private async Task<T> RecordAsync<T>(string name, Func<Task<T>> action)
    {
        // A nested call joins the outer step rather than starting its own, and writes made while a
        // step is put back are never recorded, so undo cannot record itself.
        if (_recording is not null || _undoing) {
            return await action();
        }
        var changes = new List<CardChange>();
        _recording = changes;
        try {
            return await action();
        } finally {
            _recording = null;
            // An action that wrote no card adds no step and leaves the redo list as it was.
            if (changes.Count > 0) {
                _undo.Add(new UndoStep(name, changes));
                // Only the oldest step is dropped, so at most UndoLimit steps are kept.
                if (_undo.Count > UndoLimit) {
                    _undo.RemoveAt(0);
                }
                // A new change makes the undone steps unreachable, so redo is emptied.
                _redo.Clear();
            }
            NotifyUndo();
        }
    }
    private Task RecordAsync(string name, Func<Task> action)
        => RecordAsync<bool>(name, async () => { await action(); return true; });
    /// <summary>Adds one card write to the step being recorded, if any. A card written again in the same step keeps its first state, and one that was created and then deleted is dropped.</summary>
    private void Recorded(BookViewModel book, StoredCard? before, StoredCard? after)
    {
        var into = _recording;
        if (into is null) return;
        CardState? from = before is null ? null : new CardState(before.Href, before.ETag, before.Vcf);
        CardState? to = after is null ? null : new CardState(after.Href, after.ETag, after.Vcf);
        if (from is not null) {
            // Matched on the later state's Href, so a card written twice in one step folds into
            // one change whose Before is its state before the step and whose After is its latest
            // state.
            var existing = into.FirstOrDefault(c => c.BookKey == book.Key && c.After?.Href == from.Href);
            if (existing is not null) {
                existing.After = to;
                // A card created and then deleted in the same step leaves no trace, so the step
                // records nothing for it.
                if (existing.Before is null && existing.After is null) {
                    into.Remove(existing);
                }
                return;
            }
        }
        into.Add(new CardChange(book.Key, from, to));
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private Task Undo() => UndoOrRedoAsync(true);

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private Task Redo() => UndoOrRedoAsync(false);

    /// <summary>Puts one step back, or does it again: each card is moved from the state the step left it in to the other one, last card first when undoing. A card that has changed since stops it with a message.</summary>
    private async Task UndoOrRedoAsync(bool undo)
    {
        var queue = undo ? _undo : _redo;
        // No step is run while another is running or while the card is being edited, matching
        // CanRedo.
        if (queue.Count == 0 || _undoing || Card?.IsEditing == true) {
            return;
        }
        var step = queue[^1];
        // The step is taken off before any card is moved; if a card fails, the step is in neither
        // list, so a half-applied step is never offered again.
        queue.RemoveAt(queue.Count - 1);
        _undoing = true;
        IsBusy = true;
        NotifyUndo();
        var results = new List<(BookViewModel Book, CardState State)>();
        try {
            // Undoing walks the changes in reverse so a card written after another is put back
            // first, the mirror of the order they were made in.
            foreach (var change in undo ? step.Changes.Reverse() : step.Changes) {
                var book = AllBooks().FirstOrDefault(b => b.Key == change.BookKey) ?? throw new AppException("The address book the cards were in has been deleted, or its account removed.");
                var want = undo ? change.Before : change.After;
                var here = undo ? change.After : change.Before;
                var put = await MoveCardAsync(book, here, want);
                // The side just written is replaced with the card as it now stands, with its new
                // Href and ETag, so the next undo or redo of this step matches against it.
                if (undo) {
                    change.Before = put;
                } else {
                    change.After = put;
                }
                if (put is not null) {
                    results.Add((book, put));
                }
            }
            (undo ? _redo : _undo).Add(step);
            Status(undo ? "Undid " + Lower(step.Name) + "." : "Redid " + Lower(step.Name) + ".");
        } catch (AppException ex) {
            await _ui.AskAsync(undo ? "Couldn't undo " + Lower(step.Name) : "Couldn't redo " + Lower(step.Name), ex.Message, "OK");
        } finally {
            // Cleared in finally so a failure still lets undo, redo and recording work again.
            _undoing = false;
            IsBusy = false;
            ShowAfterUndo(results);
            NotifyUndo();
        }
    }

    private static string Lower(string name)
        => name.ToLowerInvariant();

    private IEnumerable<BookViewModel> AllBooks()
        => Accounts.SelectMany(a => a.Books);

    /// <summary>Moves one card from one state to another: removing it, adding one that is not there, or replacing its text. <c>null</c> stands for no card. A card that no longer matches the state it is moved from is never overwritten.</summary>
    private async Task<CardState?> MoveCardAsync(BookViewModel book, CardState? from, CardState? to)
    {
        // Find it again where it was, or the same contact by its UID.
        StoredCard? now = null;
        if (from is not null) {
            now = book.Info.Cards.FirstOrDefault(c => c.Href == from.Href) ?? FindByUid(book, from.Vcf);
            // A card with the step's version or the step's text is the one the step left; any other is never touched. A card that is gone and was to be removed needs nothing more.
            if (now is null || !(now.ETag is not null && now.ETag == from.ETag || now.Vcf == from.Vcf)) {
                if (now is null && to is null) {
                    return null;
                }
                throw new AppException("“" + NameIn(from.Vcf) + "” has changed since, so the change can't be put back.");
            }
        } else if (to is not null && FindByUid(book, to.Vcf) is not null) {
            throw new AppException("“" + NameIn(to.Vcf) + "” is already there again.");
        }
        // When it is to become nothing, delete it. When it is not there, create it.
        if (to is null) {
            // Non-null here: a null now with a null target already returned above.
            await DeleteStoredAsync(book, now!);
            return null;
        }
        StoredCard put;
        if (now is not null) {
            put = await PutExistingAsync(book, now, to.Vcf);
        } else {
            // The new Href is derived from the card's UID, which may be empty when the text can't
            // be read.
            put = await PutNewAsync(book, book.Account.Account.NewHref(book.Info, UidIn(to.Vcf)), to.Vcf);
        }
        return new CardState(put.Href, put.ETag, put.Vcf);
    }

    /// <summary>The card of the first contact or group with this card's UID, if any.</summary>
    private static StoredCard? FindByUid(BookViewModel book, string vcf)
    {
        var uid = ContactReader.NormalizeUid(UidIn(vcf));
        // An empty UID matches nothing, so a card without one is found only by its Href.
        return uid.Length == 0 ? null : book.Contacts.Concat(book.Groups).FirstOrDefault(c => c.NormalizedUid == uid)?.Stored;
    }

    /// <summary>The one contact's UID.</summary>
    private static string UidIn(string vcf)
    {
        try {
            return ContactReader.Read(VCardParser.ParseOne(vcf)).Uid;
        } catch (Exception ex) when (ex is VCardFormatException or FormatException or ArgumentException) {
            return string.Empty;
        }
    }

    /// <summary>The one contact's name.</summary>
    private string NameIn(string vcf)
    {
        try {
            var data = ContactReader.Read(VCardParser.ParseOne(vcf));
            return data.IsGroup ? data.GroupName : ContactNames.Display(data, NameOrder);
        } catch (Exception ex) when (ex is VCardFormatException or FormatException or ArgumentException) {
            return "The card";
        }
    }

    /// <summary>After a step is put back, the list selects the contacts it wrote; a selection whose cards are gone is cleared.</summary>
    private void ShowAfterUndo(List<(BookViewModel Book, CardState State)> results)
    {
        // Only contacts are reselected; groups and cards no longer in the book drop out.
        var after = results.Select(r => r.Book.Contacts.FirstOrDefault(c => c.Stored.Href == r.State.Href)).OfType<ContactItem>().ToList();
        if (after.Count > 0) {
            SelectedContacts = after;
            // Several selected contacts show no single card.
            if (after.Count > 1) {
                Card = null;
            }
        } else if (SelectedContacts.Any(c => !c.Book.Info.Cards.Any(s => s.Href == c.Stored.Href))) {
            SelectedContacts = [];
            Card = null;
        }
        Refresh();
        NotifySelection();
    }
}
