/*
 * Connects the window to its view model once per view-model instance and installs the standard
 * Address Book shortcuts from one table of shortcut records. On macOS the table becomes a native
 * menu whose items carry the gestures, and Undo/Redo titles track the view model. On other
 * platforms the keyed rows become window key bindings plus a save binding. Find always gets a key
 * binding, and the toolbar tooltips show the platform gestures. Small handlers save on close,
 * reset the pressed state, re-run layout on resize and clear drop highlighting.
 */
using System;
using System.Linq;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Contacts.ViewModels;
using IxvaRen.UI;

namespace Contacts.Views;

// The three-pane contacts browser — navigation (sources), contact
// list, card form.
public partial class MainWindow : Window
{
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        var vm = Vm;
        // Returning early for the same instance stops a repeated change event from adding the
        // handlers, bindings and native menu a second time. Any different instance is wired
        // afresh.
        if (vm is null || ReferenceEquals(vm, _wired)) return;
        _wired = vm;
        Wire(vm);
        SetUpShortcuts(vm);
    }

    // Standard Address Book.app shortcuts (the shortcuts live here,
    // not on the view model).
    private sealed record Shortcut(string Menu, string Header,
        Key? Key, KeyModifiers Modifiers, ICommand Command);

    // The standard bindings: a native menu on macOS, key bindings
    // elsewhere; the toolbar tooltips show the gestures.
    private void SetUpShortcuts(MainWindowViewModel vm)
    {
        // The primary modifier is Control except on macOS, where it is Meta, the Command key, so
        // New Card is Ctrl+N on Windows and Cmd+N on macOS.
        var cmd = KeyModifiers.Control;
        if (OperatingSystem.IsMacOS()) cmd = KeyModifiers.Meta;
        // Rows with a null key have no gesture. They still appear as native menu items but get no
        // key binding elsewhere.
        var shortcuts = new[]
        {
            new Shortcut("File", "New Card", Key.N, cmd, vm.NewContactCommand),
            new Shortcut("File", "New Group", Key.N,
                cmd | KeyModifiers.Shift, vm.NewGroupCommand),
            new Shortcut("File", "New Smart Group…", Key.N,
                cmd | KeyModifiers.Alt, vm.NewSmartGroupCommand),
            new Shortcut("File", "New Smart Group from Current Search", null,
                KeyModifiers.None, vm.NewSmartGroupFromSearchCommand),
            new Shortcut("File", "Import…", Key.O, cmd, vm.ImportCommand),
            new Shortcut("File", "Export vCard…", Key.E,
                cmd | KeyModifiers.Shift, vm.ExportSelectedCommand),
            new Shortcut("Edit", "Undo", Key.Z, cmd,
                new RelayAction(() => UndoOrRedo(true))),
            new Shortcut("Edit", "Redo", Key.Z,
                cmd | KeyModifiers.Shift, new RelayAction(() => UndoOrRedo(false))),
            new Shortcut("Card", "Edit Card", Key.L, cmd, vm.EditCardCommand),
            new Shortcut("Card", "Go to My Card", Key.M,
                cmd | KeyModifiers.Shift, vm.GoToMyCardCommand),
            new Shortcut("Card", "Make This My Card", null,
                KeyModifiers.None, vm.MakeMyCardCommand),
            new Shortcut("Card", "Merge Selected Cards", null,
                KeyModifiers.None, vm.MergeSelectedCommand),
            new Shortcut("Card", "Look for Duplicates…", null,
                KeyModifiers.None, vm.LookForDuplicatesCommand),
            new Shortcut("View", "Refresh", Key.R, cmd, vm.RefreshAccountsCommand),
            new Shortcut("View", "Show or Hide Groups", Key.L,
                cmd | KeyModifiers.Alt, vm.ToggleNavCommand),
        };
        var bindings = KeyBindings;
        // Clearing first means wiring a new view model replaces the earlier bindings instead of
        // stacking duplicates.
        bindings.Clear();
        // Find is bound as a key binding on every platform, including macOS where the other
        // gestures live on the menu.
        bindings.Add(new KeyBinding
        {
            Gesture = new KeyGesture(Key.F, cmd),
            Command = new RelayAction(FocusSearch)
        });
        if (OperatingSystem.IsMacOS())
        {
            // One native menu, grouped by menu name; File also holds
            // New Address Book and Add Account (no Accounts menu).
            var native = new NativeMenu();
            NativeMenuItem? undoItem = null, redoItem = null;
            // GroupBy keeps first-seen order, so the menus come out File, Edit, Card, View. Items
            // within each menu follow the array order.
            foreach (var group in shortcuts.GroupBy(s => s.Menu))
            {
                var sub = new NativeMenu();
                foreach (var shortcut in shortcuts.Where(s => s.Menu == group.Key))
                {
                    var item = new NativeMenuItem(shortcut.Header)
                    {
                        Command = shortcut.Command,
                    };
                    // The nullable key is unwrapped, and only keyed rows get a gesture shown on
                    // the menu item.
                    if (shortcut.Key is { } mkey)
                        item.Gesture = new KeyGesture(mkey, shortcut.Modifiers);
                    sub.Add(item);
                    // Section breaks after the smart-group and export rows
                    // in File and after Edit Card and Make This My Card.
                    if (shortcut.Header is "New Smart Group from Current Search"
                        or "Export vCard…" or "Edit Card" or "Make This My Card")
                        sub.Add(new NativeMenuItemSeparator());
                    // Keeping the Undo and Redo items lets Sync retitle them later.
                    if (shortcut.Header == "Undo") undoItem = item;
                    if (shortcut.Header == "Redo") redoItem = item;
                }
                // These two File items have no shortcut row, so they are added after the
                // table-driven rows and end the File menu.
                if (group.Key == "File")
                {
                    // The account-adding verbs close the File menu
                    // rather than having a menu of their own.
                    sub.Add(new NativeMenuItem("New Address Book…")
                    {
                        Command = vm.NewAddressBookCommand
                    });
                    sub.Add(new NativeMenuItem("Add Account…")
                    {
                        Command = vm.AddAccountCommand
                    });
                }
                native.Add(new NativeMenuItem(group.Key) { Menu = sub });
            }
            // The whole menu is attached to this window in one call after all groups are built.
            NativeMenu.SetMenu(this, native);
            // The Undo/Redo headers follow the view model's labels.
            void Sync()
            {
                if (undoItem is not null) undoItem.Header = vm.UndoTitle;
                if (redoItem is not null) redoItem.Header = vm.RedoTitle;
            }
            // Sync runs on every undo change and once now, replacing the placeholder headers with
            // the view model's current titles.
            vm.UndoChanged += Sync;
            Sync();
        }
        else
        {
            // Only keyed rows become bindings. Make This My Card, Merge Selected Cards, Look for
            // Duplicates and New Smart Group from Current Search get none here.
            foreach (var shortcut in shortcuts)
            {
                if (shortcut.Key is { } key)
                {
                    bindings.Add(new KeyBinding
                    {
                        Gesture = new KeyGesture(key, shortcut.Modifiers),
                        Command = shortcut.Command
                    });
                }
            }
            // The save gesture is bound only off macOS, and it is not part of the shortcut table.
            bindings.Add(new KeyBinding
            {
                Gesture = new KeyGesture(Key.S, cmd),
                Command = new RelayAction(SaveEditedCard)
            });
        }
        // Tooltips are built with the same cmd modifier, so their text matches the gesture
        // actually bound on this platform.
        ToolTip.SetTip(NewContactButton, Tip("New contact", Key.N, cmd));
        ToolTip.SetTip(NewGroupButton, Tip("New group", Key.N, cmd | KeyModifiers.Shift));
        ToolTip.SetTip(RefreshButton, Tip("Refresh contacts", Key.R, cmd));
    }

    /// <summary>
    /// The "p" format asks Avalonia for the platform's display form of the gesture, so Tip("Refresh
    /// contacts", Key.R, cmd) gives the header followed by that form in parentheses.
    /// </summary>
    internal static string Tip(string header, Key key, KeyModifiers mods)
        => header + " (" + new KeyGesture(key, mods).ToString("p", null) + ")";

    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Pending changes are saved before the window closes, and nothing is saved when there is
        // no view model.
        Vm?.SaveNow();
    }

    // In-process format carrying the keys of dragged cards.
    private static readonly DataFormat<string> ContactKeys =
        DataFormat.CreateInProcessFormat<string>("contacts-card-keys");

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Releasing the pointer forgets the pressed element, so a later move does not act on an
        // old press.
        _pressed = null;
    }

    private void OnResized(object? sender, SizeChangedEventArgs e)
    {
        // Layout is re-applied on every size change, so the panes adapt continuously while the
        // window is resized.
        ApplyLayout();
    }

    // Drop-target highlighting is cleared on every drag-leave.
    private void OnDragLeave(object? sender, DragEventArgs e) => ClearDropTarget();
}
