/*
 * Restores the window's position and state when it opens and saves them when it closes, using
 * PersistenceHelper. When the window joins the visual tree, it binds a fixed table of menu entries
 * and key gestures to command objects. Each command is wrapped in a RelayAction, which posts its
 * execution to the UI thread.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Mail.Desktop.Services;

using System.Windows.Input;

namespace Mail.Views;

/// <summary>
/// Main window for the Mail application.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// One menu entry: the menu it belongs to, its header, the key gesture that triggers it, and
    /// the command it runs.
    /// </summary>
    private sealed record Shortcut(string Menu, string Header, Key Key, KeyModifiers Modifiers, ICommand Command);

    /// <summary>
    /// Initializes a new instance of the <see cref="MainWindow"/> class.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <inheritdoc/>
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Both values are read under the same name, nameof(Window), which is the string "Window".
        // The current value is passed along with that name.
        Position = PersistenceHelper.Load(nameof(Window), Position);
        WindowState = PersistenceHelper.Load(nameof(Window), WindowState);
    }

    /// <inheritdoc/>
    protected override void OnClosed(EventArgs e)
    {
        // Saves before base.OnClosed, mirroring the two loads in OnOpened under the same name.
        PersistenceHelper.Save(nameof(Window), Position);
        PersistenceHelper.Save(nameof(Window), WindowState);
        base.OnClosed(e);
    }

    /// <inheritdoc/>
    protected override void OnInitialized()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <inheritdoc/>
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Shortcuts are registered only when the window's content is a Panel. Otherwise none are
        // attached, but the base call below still runs.
        if (Content is Panel panel)
        {
            var ci = Configuration.Instance;
            // Some keys are shared and told apart only by their modifiers. Delete alone deletes,
            // while Shift+Delete purges. Ctrl+R replies and Ctrl+Shift+R replies to all. Ctrl+F
            // finds and Ctrl+Shift+F forwards.
            var items = new Shortcut[] {
                new (Context.FILE_MENU, Context.FILE_REFRESH, Key.F5, KeyModifiers.None, ci.Messages.RefreshMessagesCommand),
                new (Context.FILE_MENU, Context.FILE_RUN_RULES, Key.F9, KeyModifiers.Control, ci.Messages.RunRulesCommand),
                new (Context.FILE_MENU, Context.FILE_PURGE, Key.Delete, KeyModifiers.Shift, ci.Messages.DeleteAllMessagesCommand),
                new (Context.FILE_MENU, Context.FILE_REBUILD_INDEX, Key.F10, KeyModifiers.Control, ci.Messages.RebuildIndexCommand),
                new (Context.FILE_MENU, Context.FILE_SETTINGS, Key.Up, KeyModifiers.Meta, ci.App.ShowSettingsCommand),
                new (Context.FILE_MENU, Context.FILE_EXIT, Key.F4, KeyModifiers.Alt, ci.App.ExitApplicationCommand),

                new (Context.EDIT_MENU, Context.EDIT_CUT, Key.X, KeyModifiers.Control, ci.Messages.CutCommand),
                new (Context.EDIT_MENU, Context.EDIT_COPY, Key.C, KeyModifiers.Control, ci.Messages.CopyCommand),
                new (Context.EDIT_MENU, Context.EDIT_PASTE, Key.V, KeyModifiers.Control, ci.Messages.PasteCommand),
                new (Context.EDIT_MENU, Context.EDIT_DELETE, Key.Delete, KeyModifiers.None, ci.Messages.DeleteCommand),
                new (Context.EDIT_MENU, Context.EDIT_FIND, Key.F, KeyModifiers.Control, ci.Messages.ShowSearchCommand),

                new (Context.VIEW_MENU, Context.VIEW_PREVIOUS, Key.OemComma, KeyModifiers.Control, ci.Messages.MoveToPreviousMessageCommand),
                new (Context.VIEW_MENU, Context.VIEW_NEXT, Key.OemPeriod, KeyModifiers.Control, ci.Messages.MoveToNextMessageCommand),

                new (Context.MESSAGE_MENU, Context.MESSAGE_REPLY, Key.R, KeyModifiers.Control, ci.Messages.ReplyMessageCommand),
                new (Context.MESSAGE_MENU, Context.MESSAGE_REPLY_ALL, Key.R, KeyModifiers.Shift|KeyModifiers.Control, ci.Messages.ReplyAllMessageCommand),
                new (Context.MESSAGE_MENU, Context.MESSAGE_FORWARD, Key.F, KeyModifiers.Shift|KeyModifiers.Control, ci.Messages.ForwardMessageCommand),
                new (Context.MESSAGE_MENU, Context.MESSAGE_TOGGLE_READ, Key.U, KeyModifiers.Control, ci.Messages.ToggleUnreadCommand),
                new (Context.MESSAGE_MENU, Context.MESSAGE_MOVETO, Key.M, KeyModifiers.Alt, ci.Messages.MoveMessageCommand),

                new (Context.HELP_MENU, Context.HELP_ABOUT, Key.F1, KeyModifiers.None, ci.App.AboutCommand),
            };
            // Logs the table size, which is 19 for the entries below.
            ci.Mail.Log($"Register {items.Length} keyboard shortcuts");
            foreach (var shortcut in items)
            {
                // Each foreach iteration captures its own shortcut, so every action calls its own
                // command. The command parameter is always null.
                _ = UI.AttachKeyboardShortcut(panel, shortcut.Menu, shortcut.Header, shortcut.Key, shortcut.Modifiers, new RelayAction(() => shortcut.Command.Execute(null), () => shortcut.Command.CanExecute(null)));
            }
        }
        base.OnAttachedToVisualTree(e);
    }

    /// <summary>
    /// Adapts a delegate and an optional guard delegate to ICommand. Both command parameters are
    /// ignored.
    /// </summary>
    private sealed class RelayAction(Action action, Func<bool>? canExecute = null) : ICommand
    {
        private Action _action = action;
        private Func<bool>? _canExecute = canExecute;
        /// <summary>
        /// Subscriptions are discarded, so listeners are never told to query CanExecute again. The
        /// guard is evaluated only when CanExecute is called.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter)
        {
            // Returns true when there is no guard or the guard returns true. It returns false only
            // when the guard returns false.
            return _canExecute?.Invoke() != false;
        }

        public void Execute(object? parameter)
        {
            // Queues the action on the UI dispatcher and returns at once, so the command runs
            // after the current input handling finishes rather than inside it.
            Dispatcher.UIThread.Post(_action);
        }
    }
}
