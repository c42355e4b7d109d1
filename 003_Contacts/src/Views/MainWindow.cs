using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Contacts.ViewModels;
using Contacts.Services;
using IxvaRen.UI;

namespace Contacts.Views;

public partial class MainWindow : Window
{
    // MainWindow wires its behaviors to whatever is the current data context.
    private MainWindowViewModel? _wired;
    /// <summary>
    /// Set while Select writes the list's selection, so OnListSelectionChanged does not send that
    /// same selection back to the view model.
    /// </summary>
    private bool _settingSelection;
    /// <summary>
    /// Holds the press only until the button comes up; while it is set, pointer moves over the list
    /// count as a drag-select.
    /// </summary>
    private PointerPressedEventArgs? _pressed;
    private Point _pressedAt;
    private ContextMenu? _moreMenu;
    private ListBoxItem? _dropTarget;

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Only a view model not already wired gets handlers, so raising DataContextChanged
            // again with the same instance never subscribes Select or the shortcuts a second time.
            if (Vm is { } vm && !ReferenceEquals(vm, _wired))
            {
                _wired = vm;
                Wire(vm);
                SetUpShortcuts(vm);
            }
        };

        // Save any pending card edit on the way out.
        Closing += (_, _) => Vm?.SaveNow();

        // Keyboard work the controls themselves don't cover. Window-level key events
        // arrive after the focused control has decided to ignore a key, so a key the
        // text box needs (Return in an editable field) is automatically left alone.
        AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Bubble, handledEventsToo: false);
        ContactList.SelectionChanged += OnListSelectionChanged;
        // selection follows the mouse only while the button is down.
        ContactList.AddHandler(InputElement.PointerMovedEvent, OnListPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        ContactList.AddHandler(InputElement.PointerReleasedEvent, (_, _) => _pressed = null, RoutingStrategies.Tunnel, handledEventsToo: true);

        // the phone layout picks its one column from the window width
        SizeChanged += (_, _) => ApplyLayout();
        ContactList.Tapped += OnContactTapped;
        SourceList.Tapped += OnSourceTapped;
        SourceList.AddHandler(DragDrop.DragOverEvent, OnSourceDragOver, RoutingStrategies.Bubble);
        SourceList.AddHandler(DragDrop.DragLeaveEvent, (_, _) => ClearDropTarget(), RoutingStrategies.Bubble);
        SourceList.AddHandler(DragDrop.DropEvent, OnSourceDrop, RoutingStrategies.Bubble);
        AddHandler(DragDrop.DragOverEvent, OnWindowDragOver, RoutingStrategies.Bubble, handledEventsToo: false);
        AddHandler(DragDrop.DropEvent, OnWindowDrop, RoutingStrategies.Bubble, handledEventsToo: false);
        CardHost.KeyDown += OnCardKeyDown;
    }

    private MainWindowViewModel? Vm => DataContext as MainWindowViewModel;

    // MARK: phone layout

    // One column on a phone; the card is pushed on when a contact is tapped.
    private void ApplyLayout()
    {
        if (Vm is not { } vm) return;
        var width = Bounds.Width;
        // A width of zero means the window has not been measured yet, so it stays in the wide
        // layout rather than flashing to one column. Below 720 a window of 719 is compact and one
        // of 720 is not.
        var compact = width > 0 && width < MainWindowViewModel.CompactWidth;
        // The column count is checked as well as the flag, because IsCompact can already match
        // while the grid still holds the other layout, as on the first call from Wire.
        if (compact == vm.IsCompact && Body.ColumnDefinitions.Count == (compact ? 1 : 3)) return;
        vm.IsCompact = compact;

        // Wide is nav, a fixed 320 list and a card taking the rest; compact stacks all three panes
        // in one star column and the view model decides which page shows.
        Body.ColumnDefinitions = compact
            ? new ColumnDefinitions("*")
            : new ColumnDefinitions("Auto,320,*");
        Grid.SetColumn(NavPane, 0);
        Grid.SetColumn(ListPane, compact ? 0 : 1);
        Grid.SetColumn(CardPane, compact ? 0 : 2);
    }

    private void OnContactTapped(object? sender, TappedEventArgs e)
    {
        // On a wide window the card is already beside the list, so a tap only needs to move pages
        // on a phone.
        if (Vm is not { IsCompact: true }) return;
        // the tap lands on an item's content; only pick up when it's a row being chosen
        if (e.Source is not Control c || c.DataContext is not ContactRow { Item: not null }) return;
        // go after the selection the tap itself produces has settled
        Dispatcher.UIThread.Post(Vm.ShowCardPage, DispatcherPriority.Background);
    }

    // MARK: navigation pane

    private void OnSourceTapped(object? sender, TappedEventArgs e)
    {
        var vm = Vm;
        if (vm is not { IsCompact: true }) return;
        // The tap can land on the item's own content or on something deeper inside the
        // ListBoxItem, so the item's data context is the fallback.
        var source = (e.Source as Control)?.DataContext as SourceItem
                     ?? (e.Source as Control)?.FindAncestorOfType<ListBoxItem>()?.DataContext as SourceItem;
        if (source is { IsSelectable: true })
            Dispatcher.UIThread.Post(vm.ShowListPage, DispatcherPriority.Background);
    }

    // MARK: actions

    // The toolbar's More menu: every whole-thing action, and the card and duplicate
    // work that has no surface on a phone.
    private void OnMoreClick(object? sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm || sender is not Control anchor) return;
        var cmd = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
        var selection = SelectedItems;

        // Only one More menu is open at a time; a second click closes the first before building a
        // fresh one.
        _moreMenu?.Close();
        var menu = _moreMenu = new ContextMenu();
        menu.Items.Add(Entry("New Card", vm.NewContactCommand, Key.N, cmd));
        menu.Items.Add(Entry("New Group", vm.NewGroupCommand, Key.N, cmd | KeyModifiers.Shift));
        menu.Items.Add(Entry("New Smart Group…", vm.NewSmartGroupCommand, Key.N, cmd | KeyModifiers.Alt));
        if (vm.IsSearching)
            menu.Items.Add(Entry("New Smart Group from Current Search", vm.NewSmartGroupFromSearchCommand));
        menu.Items.Add(Entry("New Address Book…", vm.NewAddressBookCommand));

        menu.Items.Add(new Separator());
        // Undo and redo run the async methods unawaited, using the commands only to decide whether
        // the entries are enabled.
        menu.Items.Add(Entry(vm.UndoTitle, new RelayAction(() => _ = vm.UndoCommand.ExecuteAsync(null), () => vm.UndoCommand.CanExecute(null)), Key.Z, cmd));
        menu.Items.Add(Entry(vm.RedoTitle, new RelayAction(() => _ = vm.RedoCommand.ExecuteAsync(null), () => vm.RedoCommand.CanExecute(null)), Key.Z, cmd | KeyModifiers.Shift));

        menu.Items.Add(new Separator());
        if (vm.Card is { IsEditing: false, CanEdit: true })
            menu.Items.Add(Entry("Edit Card", vm.EditCardCommand, Key.L, cmd));
        // Merging needs at least two cards, so the entry appears only for a multi-selection and
        // names the count, for example "Merge 3 Cards".
        if (selection.Count > 1)
            menu.Items.Add(Entry($"Merge {selection.Count} Cards", vm.MergeSelectedCommand));
        menu.Items.Add(Entry("Make This My Card", vm.MakeMyCardCommand));
        menu.Items.Add(Entry("Go to My Card", vm.GoToMyCardCommand, Key.M, cmd | KeyModifiers.Shift));
        menu.Items.Add(Entry("Look for Duplicates…", vm.LookForDuplicatesCommand));

        menu.Items.Add(new Separator());
        menu.Items.Add(Entry("Import…", vm.ImportCommand, Key.O, cmd));
        menu.Items.Add(Entry(selection.Count > 1 ? $"Export {selection.Count} vCards…" : "Export vCard…",
            vm.ExportSelectedCommand, Key.E, cmd | KeyModifiers.Shift));
        // Header rows in the source list are not a group of cards and offer no export.
        if (vm.SelectedSource is { Kind: not SourceKind.Header } source)
            menu.Items.Add(new MenuItem
            {
                Header = "Export “" + source.Title + "”…",
                Command = new RelayAction(() => _ = vm.ExportSourceAsync()),
            });

        menu.Items.Add(new Separator());
        menu.Items.Add(Entry("Refresh", vm.RefreshAccountsCommand, Key.R, cmd));
        // The groups pane cannot be hidden on a phone, where it is a page of its own.
        if (!vm.IsCompact)
            menu.Items.Add(Entry(vm.IsNavCollapsed ? "Show Groups" : "Hide Groups", vm.ToggleNavCommand, Key.L, cmd | KeyModifiers.Alt));

        menu.Items.Add(Entry("Add Account…", vm.AddAccountCommand));
        menu.Items.Add(Entry("Settings…", vm.OpenSettingsCommand));
        if (vm.Updates.HasUpdate)
            menu.Items.Add(Entry(vm.Updates.UpdateLabel, vm.Updates.InstallCommand));
        menu.Items.Add(new MenuItem
        {
            Header = "About Norridor Contacts",
            Command = new RelayAction(ShowAbout),
        });

        menu.Open(anchor);
    }

    // MARK: view model wiring

    private void Wire(MainWindowViewModel vm)
    {
        vm.SelectionRequested += Select;
        ApplyLayout();
        // open the My Card — posted because the grid picks it up on its own tick
        Dispatcher.UIThread.Post(vm.SelectMyCard, DispatcherPriority.Loaded);
        // new account → Save moves the keyboard straight into the card's first field
        vm.FocusCardRequested += () => Dispatcher.UIThread.Post(
            () => CardHost.GetVisualDescendants().OfType<TextBox>().FirstOrDefault()?.Focus(),
            DispatcherPriority.Background);
    }

    private void Select(IReadOnlyList<ContactItem> items, bool notify)
    {
        if (Vm is not { } vm) return;
        // Matching is by Key, not by reference, so items rebuilt since the request still find
        // their rows.
        var keys = items.Select(i => i.Key).ToHashSet();
        // rows only exist for visible cards, so anything that doesn't match a row is
        // silently skipped
        var rows = vm.Rows.Where(r => r.Item is { } i && keys.Contains(i.Key)).ToList();

        // The flag is reset in finally so a throw while selecting cannot leave list changes
        // ignored for good.
        _settingSelection = true;
        try
        {
            ContactList.SelectedItems?.Clear();
            foreach (var row in rows) ContactList.SelectedItems?.Add(row);
            // Only the first matching row is scrolled to; with no match the list keeps its
            // position. Scrolled once the list has laid out its new rows: before that the list
            // places the row from estimated heights and leaves a gap above the first one.
            if (rows.Count > 0) Dispatcher.UIThread.Post(() => ContactList.ScrollIntoView(rows[0]), DispatcherPriority.Loaded);
        }
        finally
        {
            _settingSelection = false;
        }

        // With notify off, the caller already knows the selection and only the list is brought in
        // line.
        if (notify) _ = vm.SelectionChangedAsync(rows.Select(r => r.Item!).ToList());
    }

    // mouse-down + drag selects a range; the range has to go over to the card
    private void OnListSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_settingSelection || Vm is not { } vm) return;
        // a selection holding rows that are no longer in the list is stale; leave it alone
        var rows = ContactList.SelectedItems?.OfType<ContactRow>().ToList() ?? [];
        // Reference equality, because a row equal in value to an old one may still not be in the
        // current list.
        var current = new HashSet<ContactRow>(vm.Rows, ReferenceEqualityComparer.Instance);
        if (rows.Any(r => !current.Contains(r))) return;
        // Rows without an item, such as section rows, are dropped before the selection reaches the
        // view model.
        var items = rows.Where(r => r.Item != null).Select(r => r.Item!).ToList();
        _ = vm.SelectionChangedAsync(items);
    }

    // The list's selected rows as the items the presenter and the commands expect.
    private IReadOnlyList<ContactItem> SelectedItems =>
        ContactList.SelectedItems?.OfType<ContactRow>().Where(r => r.Item != null).Select(r => r.Item!).ToList() ?? [];

    private bool TextHasFocus => FocusManager?.GetFocusedElement() is TextBox;

    // MARK: keyboard

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        var vm = Vm;
        // A key the focused control already handled is left to it.
        if (vm is null || e.Handled) return;

        // Escape cancels editing, or goes back from the phone's card view
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None &&
            vm.IsEditing)
        {
            e.Handled = true;
            vm.CancelEditing();
            return;
        }
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None &&
            vm.ShowsBack && !TextHasFocus)
        {
            e.Handled = true;
            vm.BackCommand.Execute(null);
        }
    }

    private async void OnListKeyDown(object? sender, KeyEventArgs e)
    {
        // Any modifier passes the key through, so Shift+Delete or Ctrl+Return do nothing here.
        if (Vm is not { } vm || e.KeyModifiers != KeyModifiers.None) return;
        switch (e.Key)
        {
            // Back counts as delete for keyboards whose delete key reports as Back.
            case Key.Delete or Key.Back when vm.HasSelection:
                e.Handled = true;
                await vm.DeleteContactsAsync(SelectedItems);
                return;
            // the list hands off to the card on Return
            case Key.Return when vm.IsCompact:
                e.Handled = true;
                vm.ShowCardPage();
                return;
            case Key.Return when vm.Card is { IsEditing: false, CanEdit: true }:
                e.Handled = true;
                await vm.EditCardCommand.ExecuteAsync(null);
                return;
        }
    }

    private void OnCardKeyDown(object? sender, KeyEventArgs e)
    {
        if (Vm?.Card is not { IsEditing: true } card) return;
        var cmd = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
        // Plain Return is left to the text fields so multi-line fields can take a newline; Cmd on
        // macOS and Ctrl elsewhere saves.
        if (e.Key == Key.Return && e.KeyModifiers == cmd)
        {
            e.Handled = true;
            card.SaveCommand.Execute(null);
        }
    }

    // The search box: Escape clears and returns to the list.
    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        if (Vm is not { } vm) return;
        if (e.Key == Key.Escape)
        {
            vm.ClearSearchCommand.Execute(null);
            ContactList.Focus();
            e.Handled = true;
        }
        else if (e.Key is Key.Down or Key.PageDown)
        {
            ContactList.Focus();
            e.Handled = true;
        }
    }

    // MARK: menu helpers

    private static MenuItem Item(string header, Action action, bool enabled = true)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        item.Click += (_, _) => action();
        return item;
    }
}
