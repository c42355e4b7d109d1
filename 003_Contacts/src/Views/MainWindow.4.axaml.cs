using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Contacts.Views;

/// <summary>
/// The single window of the desktop shell. Logic lives in the view models;
/// this is only layout and thin control plumbing.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Delete / edit-shortcut keys. Handled here rather than as a global window
    /// KeyBinding so they only fire in card mode — never while a field is
    /// being edited.
    /// </summary>
    private void OnCardKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not ViewModels.MainWindowViewModel vm)
            return;

        // Esc/Cancel is the single escape hatch out of Edit mode.
        if (vm.ModeKey == Modes.Edit.Key)
        {
            // Only Shift and Control may be held; Alt or Meta with Esc leaves the key unhandled
            // here, and edit mode still swallows every other key.
            if (e.Key == Key.Escape && (e.KeyModifiers & ~(KeyModifiers.Shift | KeyModifiers.Control)) == 0)
            {
                vm.CancelEditCommand.Execute(null);
                e.Handled = true;
            }
            return;
        }

        // Any mode other than Edit or Card ignores these shortcuts.
        if (vm.ModeKey != Modes.Card.Key)
            return;

        // A small numeric keypad decimal key reports "Decimal" (or "OemPeriod"
        // under some layouts) rather than ".", so fold it in before matching.
        string parsed = e.Key == Key.Decimal ? "." : (e.Key.ToString() ?? "");

        // Matching is done on the key's enum name, so each physical key that shares an action
        // needs its own name listed, and so does each alias of one value (Return, Prior, Next).
        switch (parsed)
        {
            case "Delete" or "NumPadDelete":
                // Never steal Delete when buttons or other focusable shell
                // controls are focused. Return and Space would otherwise
                // activate those controls on key-up, after this keydown branch
                // changes their command state to disabled.
                // The guard is the shared, testable policy in MainWindowViewModel.
                if (ViewModels.MainWindowViewModel.FocusedControlOwnsKeys(
                        FocusManager?.GetFocusedElement()))
                    break;
                // Delete runs without being awaited; marking the key handled straight away stops
                // it from bubbling further while the delete is still running.
                _ = vm.DeleteCardCommand.ExecuteAsync(null);
                e.Handled = true;
                break;

            case "Home":
                if (vm.SelectedBook is not null)
                    vm.SelectCardIndexCommand.Execute(0);
                // The key is handled even when no book is selected, so it never reaches parent
                // controls.
                e.Handled = true;
                break;

            case "End":
                // The last index is Count - 1; a book of 5 cards selects index 4.
                if (vm.SelectedBook is not null)
                    vm.SelectCardIndexCommand.Execute(vm.SelectedBook.Count - 1);
                e.Handled = true;
                break;

            case "Enter":
            case "Return":
            case "NumPadEnter":
                // A focused button keeps Enter for its own activation, so the card does not also
                // enter edit mode.
                if (FocusManager?.GetFocusedElement() is Button)
                    break;
                if (vm.SelectedEntry is not null)
                    vm.EditCardCommand.Execute(null);
                e.Handled = true;
                break;

            // Ctrl+Insert exports the current card.
            case "Insert":
                // Plain Insert without Control does nothing and stays unhandled.
                if ((e.KeyModifiers & KeyModifiers.Control) != 0)
                {
                    vm.ExportCardCommand.Execute(null);
                    e.Handled = true;
                }
                break;

            // Alt+PageUp/PageDown moves between cards.
            case "PageUp" or "Prior":
                // PageUp and PageDown without Alt are left unhandled for the default scrolling.
                if ((e.KeyModifiers & KeyModifiers.Alt) != 0)
                {
                    vm.SelectPrevCommand.Execute(null);
                    e.Handled = true;
                }
                break;

            case "PageDown" or "Next":
                if ((e.KeyModifiers & KeyModifiers.Alt) != 0)
                {
                    vm.SelectNextCommand.Execute(null);
                    e.Handled = true;
                }
                break;
        }
    }

    /// <summary>
    /// Expands the inline labeled-field rows instead of the list's default
    /// double-tap gesture: a single click both selects and reveals the
    /// rows.
    /// </summary>
    private void OnFieldRowTapped(object? sender, TappedEventArgs e)
    {
        // Each row's DataContext is its own editor, so the tap toggles that row and not the list's
        // selection.
        if (DataContext is ViewModels.MainWindowViewModel vm
            && sender is Visual visual
            && visual.DataContext is ViewModels.LabeledFieldEditor editor)
        {
            vm.ToggleFieldCommand.Execute(editor);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Business-row inclusion checkbox, routed directly to the command.
    /// </summary>
    private void OnToggleBusinessClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.MainWindowViewModel vm)
            return;

        _ = vm.ToggleBusinessFieldsCommand.ExecuteAsync(null);
        e.Handled = true;
    }

    /// <summary>
    /// "Add Field" button of the edit form, routed directly to the command.
    /// </summary>
    private void OnAddFieldClick(object? sender, RoutedEventArgs e)
    {
        // The group comes from the button's DataContext; a click from a button bound to anything
        // else is ignored.
        if (DataContext is not ViewModels.MainWindowViewModel vm
            || sender is not Button { DataContext: ViewModels.FieldGroupViewModel group })
            return;

        _ = vm.AddFieldCommand.ExecuteAsync(group);
        e.Handled = true;
    }

    /// <summary>
    /// Export button. Exports the row's card when raised from a result row,
    /// otherwise the current card.
    /// </summary>
    private void OnExportCard(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.MainWindowViewModel vm)
            return;

        // Without a result row this is null, which makes the command export the current card.
        var row = (sender as Button)?.DataContext as ViewModels.SearchResultViewModel;
        _ = vm.ExportCardCommand.ExecuteAsync(row);
        e.Handled = true;
    }

}
