/*
 * Builds the main window's context menus for the contact list and the source list, passes toolbar
 * actions to the view model, and runs drag and drop. A contact drag starts when a left-button
 * press recorded in `_pressed` and `_pressedAt` moves past `DragDistance`. The drag carries the
 * selected contacts' keys, joined by newlines, under `ContactKeys`. While the drag is over the
 * source list, `TargetUnder`, `DraggedContacts` and `DropEffect` pick the effect and highlight the
 * row. On drop the same three are run again, and the drop either changes group membership or
 * transfers cards. The window-level drag handlers skip events the source list has already handled,
 * so only file drops reach the vCard import. Undo and redo go first to a focused text box, then to
 * the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Contacts.ViewModels;
#pragma warning disable CA2211

namespace Contacts.Views;

/// <summary>The main address book window.  Context menus reach the view model's commands
/// the same way the toolbar does, via <c>Vm.…Command.ExecuteAsync(…)</c>.</summary>
public partial class MainWindow : Window
{
    // ---- context menus ------------------------------------------------------------------

    private void OnListContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        // With no view model or an empty selection the event stays unhandled and no menu opens.
        if (Vm is not { } vm) return;
        var items = SelectedItems;
        if (items.Count == 0) return;

        var menu = new ContextMenu();
        // True only when every selected card's address book is writable. One read-only card among
        // three disables Edit, Move to and Delete, and hides Add to Group.
        var writable = items.All(i => !i.Book.IsReadOnly);
        if (items.Count == 1)
        {
            // Edit is offered only for a single selection; the returned task is discarded, as in
            // all of these menu actions.
            menu.Items.Add(Item("Edit Card", () => _ = vm.EditCardCommand.ExecuteAsync(null), writable));
            // Only a non-group card that is not already "my card" can become it.
            if (items[0] is { IsGroup: false } single && !vm.IsMyCard(single))
                menu.Items.Add(Item("Make This My Card", () => vm.MakeMyCard(single), enabled: true));
        }

        // Each group entry adds every selected card to that one group.
        var groups = vm.GroupsFor(items);
        if (groups.Count > 0 && writable)
        {
            var addTo = new MenuItem { Header = "Add to Group" };
            foreach (var g in groups)
                addTo.Items.Add(Item(g.Display, () => _ = vm.ChangeMembershipAsync(g, items, join: true), enabled: true));
            menu.Items.Add(addTo);
        }

        // This entry removes the selection from the group currently shown in the source list, and
        // appears only when that group's address book is writable.
        if (vm.SelectedSource is { Kind: SourceKind.Group } source
            && source.Group is { } group
            && !group.Book.IsReadOnly)
            menu.Items.Add(Item($"Remove from “{group.Display}”", () => _ = vm.ChangeMembershipAsync(group, items, join: false)));

        // Needs every selected card to come from one address book, and that book must support
        // groups.
        if (items.Select(i => i.Book).Distinct().Count() == 1 && items[0].Book.SupportsGroups)
            menu.Items.Add(Item("New Group from Selection…", () => _ = vm.NewGroupAsync(items)));

        if (MainWindowViewModel.CanMerge(items))
            menu.Items.Add(Item($"Merge {items.Count} Cards", () => _ = vm.MergeContactsAsync(items)));

        // Copy stays enabled for read-only cards, since their books keep them; Move is disabled
        // unless every card is writable.
        if (vm.TransferTargets(items) is { Count: > 0 } targets)
        {
            menu.Items.Add(new Separator());
            var copyTo = new MenuItem { Header = "Copy to" };
            var moveTo = new MenuItem { Header = "Move to", IsEnabled = writable };
            foreach (var target in targets)
            {
                copyTo.Items.Add(Item(target.FullName, () => _ = vm.TransferAsync(items, target, move: false)));
                moveTo.Items.Add(Item(target.FullName, () => _ = vm.TransferAsync(items, target, move: true)));
            }
            menu.Items.Add(copyTo);
            menu.Items.Add(moveTo);
        }

        menu.Items.Add(new Separator());
        menu.Items.Add(Item(items.Count == 1 ? "Export vCard…" : $"Export {items.Count} vCards…",
            () => _ = vm.ExportSelectedCommand.ExecuteAsync(null)));

        menu.Items.Add(new Separator());
        menu.Items.Add(Item(items.Count == 1 ? "Delete Card…" : $"Delete {items.Count} Cards…",
            () => _ = vm.DeleteContactsAsync(items), writable));

        // The menu opens on the list control itself; marking the event handled stops any other
        // context handling.
        menu.Open(ContactList);
        e.Handled = true;
    }

    private void OnSourceContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (Vm is not { } vm) return;
        // The source comes from the clicked element's data context, or else from its enclosing
        // list row's.
        var source = (e.Source as Control)?.DataContext as SourceItem
            ?? (e.Source as Control)?.FindAncestorOfType<ListBoxItem>()?.DataContext as SourceItem;
        if (source is null) return;

        var menu = new ContextMenu();
        switch (source.Kind)
        {
            case SourceKind.Group:
                // A null `Book` compares unequal to false, so rename and delete stay disabled when
                // no address book is known.
                menu.Items.Add(Item("Rename Group…", () => _ = vm.RenameGroupAsync(source), source.Book?.IsReadOnly == false));
                menu.Items.Add(Item("Export Group…", () => _ = vm.ExportSourceAsync(source), enabled: true));
                menu.Items.Add(new Separator());
                menu.Items.Add(Item("Delete Group…", () => _ = vm.DeleteGroupAsync(source), source.Book?.IsReadOnly == false));
                break;
            case SourceKind.Book:
                if (source.Book is { SupportsGroups: true })
                    menu.Items.Add(Item("New Group…", () => _ = vm.NewGroupAsync(into: source.Book), enabled: true));
                if (source.Book is { IsReadOnly: false } book)
                    menu.Items.Add(Item("Use for New Contacts", () => vm.SetDefaultBook(book), enabled: true));
                menu.Items.Add(Item("Export…", () => _ = vm.ExportSourceAsync(source), enabled: true));
                if (source.Book is { IsReadOnly: false } searchIn)
                    menu.Items.Add(Item("Look for Duplicates…", () => _ = vm.FindDuplicatesAsync(searchIn), enabled: true));
                if (source.Book is { } thisBook)
                {
                    menu.Items.Add(new Separator());
                    menu.Items.Add(Item("New Address Book…", () => _ = vm.NewBookAsync(thisBook.Account), enabled: true));
                    menu.Items.Add(Item("Rename Address Book…", () => _ = vm.RenameBookAsync(thisBook), enabled: true));
                    menu.Items.Add(Item("Delete Address Book…", () => _ = vm.DeleteBookAsync(thisBook), enabled: true));
                }
                if (source.Account is { IsLocal: false } remote)
                {
                    menu.Items.Add(new Separator());
                    menu.Items.Add(Item("Account Settings…", () => _ = vm.EditAccountAsync(remote), enabled: true));
                }
                break;
            // A header with an account offers a new address book, plus settings for a non-local
            // account. A header with no account is treated as the smart-group header.
            case SourceKind.Header when source.Account is { } account:
                menu.Items.Add(Item("New Address Book…", () => _ = vm.NewBookAsync(account), enabled: true));
                if (!account.IsLocal)
                {
                    menu.Items.Add(new Separator());
                    menu.Items.Add(Item("Account Settings…", () => _ = vm.EditAccountAsync(account), enabled: true));
                }
                break;
            case SourceKind.Header when source.Account is null:
                menu.Items.Add(Item("New Smart Group…", () => _ = vm.NewSmartGroupCommand.ExecuteAsync(null), enabled: true));
                break;
            case SourceKind.SmartGroup:
                menu.Items.Add(Item("Edit Smart Group…", () => _ = vm.EditSmartGroupAsync(source), enabled: true));
                menu.Items.Add(Item("Export Smart Group…", () => _ = vm.ExportSourceAsync(source), enabled: true));
                menu.Items.Add(new Separator());
                menu.Items.Add(Item("Delete Smart Group…", () => _ = vm.DeleteSmartGroupAsync(source), enabled: true));
                break;
            case SourceKind.All:
                menu.Items.Add(Item("Export All…", () => _ = vm.ExportSourceAsync(source), enabled: true));
                menu.Items.Add(Item("Look for Duplicates…", () => _ = vm.FindDuplicatesAsync(), enabled: true));
                break;
        }
        // A kind that matched no case leaves the menu empty; the event is then left unhandled and
        // nothing opens.
        if (menu.Items.Count == 0) return;
        menu.Open(SourceList);
        e.Handled = true;
    }

    // ---- toolbar/menu: groups, merge, export -------------------------------------------

    private void OnNewGroupFromSelection(object? sender, RoutedEventArgs e)
    {
        // These toolbar handlers read the list's selection at the moment of the click.
        if (Vm is { } vm) _ = vm.NewGroupAsync(SelectedItems);
    }

    private void OnMergeSelection(object? sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) _ = vm.MergeContactsAsync(SelectedItems);
    }

    internal void OnExportCard(object? sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) _ = vm.ExportSelectedCommand.ExecuteAsync(null);
    }

    // ---- the card pane's own controls (code-behind, not commands) -----------------------

    internal void OnAddFieldClick(object? sender, RoutedEventArgs e)
    {
        // Lists the card's hidden fields, and picking one calls that field's `Show`. With no
        // hidden fields an empty menu still opens at the clicked control.
        if (Vm?.Card is not { } card || sender is not Control placement) return;
        var menu = new ContextMenu();
        foreach (var field in card.HiddenFields)
            menu.Items.Add(Item(field.Name, field.Show));
        menu.Open(placement);
    }

    private void OnAboutClick(object? sender, RoutedEventArgs e) => ShowAbout();

    /// <summary>Shows the standard About dialog.</summary>
    public void ShowAbout() => IxvaRen.UI.AboutDialog.ShowAsync(this, Product.About, IxvaRen.UI.AppUpdates.AboutControls(Vm?.Updates));

    // ---- drag and drop: vCard files dropped on the window, contacts on a group ----------

    private void OnContactPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press is recorded. The event itself is kept because `DoDragDropAsync` needs
        // the original pointer event to start the drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _pressed = e;
        _pressedAt = e.GetPosition(this);
    }

    private async void OnListPointerMoved(object? sender, PointerEventArgs e)
    {
        // A move without a recorded press, or with the left button no longer held, never starts a
        // drag.
        if (_pressed is null || Vm is not { } vm
            || e.GetCurrentPoint(this).Properties.IsLeftButtonPressed is not true) return;

        var here = e.GetPosition(this);
        // A drag starts only once either axis moves more than `DragDistance`; a move of exactly
        // `DragDistance` on both axes still returns.
        if (Math.Abs(here.X - _pressedAt.X) <= DragDistance
            && Math.Abs(here.Y - _pressedAt.Y) <= DragDistance)
            return;

        // `_pressed` is cleared before the await, so pointer moves during the drag cannot start a
        // second one.
        var pressed = _pressed;
        _pressed = null;
        var data = new DataTransfer();
        // `DraggedContacts` reads this value back by splitting on '\n'.
        data.Add(DataTransferItem.Create(ContactKeys, string.Join('\n', vm.PickListFor(SelectedItems))));
        await DragDrop.DoDragDropAsync(pressed, data, DragDropEffects.Copy | DragDropEffects.Move);
    }

    /// <summary>The source list item under the pointer, if dropping onto it is allowed - an
    /// address book or a group in a writable address book.</summary>
    private SourceItem? TargetUnder(DragEventArgs e)
    {
        // The `true` argument lets `e.Source` itself count as the row. Only an address book, or a
        // group in a writable address book, is a target.
        var row = (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true);
        var source = row?.DataContext as SourceItem;
        var target = source is { Kind: SourceKind.Book or SourceKind.Group, Book.IsReadOnly: false } ? source : null;

        // The highlight changes only when the pointer reaches a different row. A non-target row
        // clears the old highlight but leaves `_dropTarget` null.
        if (!ReferenceEquals(_dropTarget, row))
        {
            ClearDropTarget();
            if (target is not null && row is not null)
            {
                _dropTarget = row;
                row.Classes.Add("dropTarget");
            }
        }
        return target;
    }

    private void ClearDropTarget()
    {
        _dropTarget?.Classes.Remove("dropTarget");
        _dropTarget = null;
    }

    /// <summary>Copy between two address books, or move with ⌘ on macOS and Shift
    /// elsewhere.</summary>
    private static bool MoveModifier(DragEventArgs e) => e.KeyModifiers.HasFlag(
        OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Shift);

    private IReadOnlyList<ContactItem> DraggedContacts(DragEventArgs e)
    {
        // Keys are matched against every contact the view model holds. Unknown keys drop out, and
        // duplicates collapse in the set.
        if (Vm is null || e.DataTransfer.TryGetValue(ContactKeys) is null) return [];
        var keys = e.DataTransfer.TryGetValue(ContactKeys)!.Split('\n').ToHashSet();
        return Vm.AllContacts().Where(c => keys.Contains(c.Key)).ToList();
    }

    private DragDropEffects DropEffect(SourceItem? target, IReadOnlyList<ContactItem> items, DragEventArgs e)
    {
        var book = target?.Book;
        // No address book or no contacts means no drop.
        if (book is null || items.Count == 0) return DragDropEffects.None;

        // A group of the same address book: just membership - no card changes hands.
        if (items.All(i => ReferenceEquals(i.Book, book)))
            return target!.Kind == SourceKind.Group ? DragDropEffects.Copy : DragDropEffects.None;

        // A different address book: copy, or move where every card's address book can give it up.
        if (!MoveModifier(e) || items.Any(i => i.Book.IsReadOnly))
            return DragDropEffects.Copy;
        // Move needs the platform modifier held and every card's address book writable. Shift held
        // over cards with one read-only book still gives Copy.
        return DragDropEffects.Move;
    }

    private void OnSourceDragOver(object? sender, DragEventArgs e)
    {
        // Only contact drags are handled here; file drags fall through to `OnWindowDragOver`.
        if (!e.DataTransfer.Contains(ContactKeys)) return;
        e.DragEffects = DropEffect(TargetUnder(e), DraggedContacts(e), e);
        e.Handled = true;
    }

    private async void OnSourceDrop(object? sender, DragEventArgs e)
    {
        if (Vm is not { } vm || !e.DataTransfer.Contains(ContactKeys)) return;
        // Marked handled before any check can return, so `OnWindowDrop` never treats a contact
        // drop as an import.
        e.Handled = true;

        // The target and effect are worked out again at drop time, since the modifier keys may
        // have changed since the last drag-over.
        var target = TargetUnder(e);
        ClearDropTarget();
        var items = DraggedContacts(e);
        var effect = DropEffect(target, items, e);
        if (effect == DragDropEffects.None || target?.Book is not { } book) return;

        // Membership is changed only when every card is already in the target book and the target
        // is a group. Otherwise the cards are transferred, and `target.Group` is null for a book
        // target.
        if (items.All(i => ReferenceEquals(i.Book, book)) && target.Group is { } group)
            await vm.ChangeMembershipAsync(group, items, join: true);
        else
            await vm.TransferAsync(items, book, move: effect == DragDropEffects.Move, group: target.Group);
    }

    private void OnWindowDragOver(object? sender, DragEventArgs e)
    {
        // Skips events the source list handled. Files get Copy, an unhandled contact drag keeps
        // its effect, and anything else gets None.
        if (e.Handled) return;
        if (e.DataTransfer.Contains(DataFormat.File))
            e.DragEffects = DragDropEffects.Copy;
        else if (!e.DataTransfer.Contains(ContactKeys))
            e.DragEffects = DragDropEffects.None;
    }

    private async void OnWindowDrop(object? sender, DragEventArgs e)
    {
        if (e.Handled || Vm is not { } vm) return;
        // Keeps only files with a local path that `IsVCardFile` accepts. With none left the event
        // stays unhandled.
        var paths = e.DataTransfer.TryGetFiles()?.Select(f => f.TryGetLocalPath())
            .OfType<string>().Where(MainWindowViewModel.IsVCardFile).ToList() ?? [];
        if (paths.Count is 0) return;

        e.Handled = true;
        await vm.ImportFilesAsync(paths);
    }

    // ---- undo/redo reaching a focused text box's own, first -----------------------------

    private void UndoOrRedo(bool undo)
    {
        // A focused text box gets its own undo or redo, and the view model's history is not
        // touched.
        if (FocusManager?.GetFocusedElement() is TextBox box)
        {
            if (undo) box.Undo(); else box.Redo();
            return;
        }
        if (Vm is not { } vm) return;
        var command = undo ? vm.UndoCommand : vm.RedoCommand;
        // The command runs only when it can execute, and its task is not awaited.
        if (command.CanExecute(null)) command.ExecuteAsync(null);
    }
}
