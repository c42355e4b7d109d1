using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Mail.Core;
using Mail.ViewModels;

namespace Mail.Views;

public partial class ComposeWindow : Window
{
    private bool _closingConfirmed;

    public ComposeWindow()
    {
        InitializeComponent();

        // Field rows reflow on a narrow window (narrow template).
        IxvaRen.UI.Narrow.Watch(this, 600, _ => { });

        // Addressing-pane contract: address autocomplete, with
        // suggestions ranked against (and inserted for) only the LAST
        // comma-separated segment, and a capped, scrollable dropdown.
        // (The ranking itself is a named pure method on the VM.)
        foreach (var box in this.GetLogicalDescendants().OfType<AutoCompleteBox>())
        {
            // Custom mode is needed for ItemFilter to apply; the filter sees only the last
            // comma-separated address.
            box.FilterMode = AutoCompleteFilterMode.Custom;
            box.ItemFilter = ComposeViewModel.MatchesLastAddress;
            // The selected suggestion replaces only that last address, keeping earlier recipients.
            box.TextSelector = ComposeViewModel.ReplaceLastAddress;
            box.MinimumPrefixLength = 1;
            box.MaxDropDownHeight = 240;
        }

        // Attachments by file manager drop: the platform Files drag on the
        // window feeds the same pipeline as the Attach picker.
        AddHandler(
            DragDrop.DropEvent,
            OnDrop,
            Avalonia.Interactivity.RoutingStrategies.Direct
            | Avalonia.Interactivity.RoutingStrategies.Bubble);

        // Land the caret where typing is expected: the recipient field
        // for a blank New message, the body (top, above any quote) when
        // replying.
        Opened += (_, _) => Dispatcher.UIThread.Post(
            FocusFirstField, DispatcherPriority.Input);

        // Close-while-dirty asks first.
        Closing += OnClosing;

        // ⌘/Ctrl+Shift+Return sends; ⌘/Ctrl+S saves the draft.
        var ctrl = OperatingSystem.IsMacOS()
            ? KeyModifiers.Meta : KeyModifiers.Control;
        // Uses the same modifier as the Send tooltip, so the tooltip and the real chord stay in
        // step.
        KeyBindings.Add(new KeyBinding
        {
            Gesture = new(Key.Enter, ctrl | KeyModifiers.Shift),
            Command = new SendCommand(this),
        });
        KeyBindings.Add(new KeyBinding
        {
            Gesture = new(Key.S, ctrl),
            Command = new SaveDraftCommand(this),
        });
        // The tooltips teach the chord on hover.
        ToolTip.SetTip(SendButton,
            $"Send ({new KeyGesture(Key.Enter, ctrl | KeyModifiers.Shift):p})");
        ToolTip.SetTip(SaveDraftButton,
            $"Save draft ({new KeyGesture(Key.S, ctrl):p})");
    }

    private ComposeViewModel? Vm => DataContext as ComposeViewModel;

    // Reply/forward: start at the top of the writing area; new
    // messages (or a reply with no recipients yet): start at To.
    private void FocusFirstField()
    {
        // Posted at Input priority after Opened, so the DataContext and bound text are normally in
        // place by now; with no view model nothing gets focus.
        var vm = Vm;
        if (vm is null) return;
        // A reply or forward with an empty To still starts at To, because the recipient is the
        // first thing missing.
        if (vm.Mode is ComposeMode.Reply or ComposeMode.Forward
            && vm.To.Length > 0)
        {
            BodyBox.Focus();
            // Replies put the caret at index 0 so typing starts above the quoted text.
            BodyBox.CaretIndex = 0;
        }
        else
        {
            ToBox.Focus();
        }
    }

    // Closing with unsaved changes asks first; a clean window closes at once.
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // A second Close() raises Closing again; the flag lets that pass instead of asking a
        // second time.
        if (_closingConfirmed || Vm is not { HasUnsavedChanges: true } vm)
            return;
        // The handler is async, so the close must be cancelled before the first await; setting
        // Cancel after it would have no effect.
        e.Cancel = true;
        if (await vm.ConfirmCloseAsync())
        {
            _closingConfirmed = true;
            Close();
        }
    }

    // The compact ✕ on each attachment chip passes the chip's model.
    private void OnRemoveAttachment(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is AttachmentViewModel attach)
            Vm?.RemoveAttachmentCommand.Execute(attach);
    }

    // Files dragged from the file manager become attachments — the same
    // pipeline as the Attach picker.
    private void OnDrop(object? sender, DragEventArgs e)
    {
        var vm = Vm;
        if (vm is null) return;
        var items = e.DataTransfer.TryGetFiles();
        // A drag carrying no files yields null here; such drops are ignored.
        if (items is null) return;
        // Entries without a local path are dropped by OfType, so only files on disk reach the view
        // model.
        vm.AddFiles(items
            .Select(f => f.TryGetLocalPath())
            .OfType<string>());
    }

    private sealed class SendCommand(ComposeWindow window) : System.Windows.Input.ICommand
    {
        /// <summary>
        /// CanExecute is always true, so there is nothing to raise and subscriptions are ignored;
        /// disabling is left to the view model's own command.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => window.Vm?.SendCommand.Execute(null);
    }

    private sealed class SaveDraftCommand(ComposeWindow window)
        : System.Windows.Input.ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter)
            => window.Vm?.SaveDraftCommand.Execute(null);
    }
}
