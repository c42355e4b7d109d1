/*
 * Turns Delete, or Backspace on macOS, into a delete request for the selected contact, unless a
 * text box or an earlier handler already took the key.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Contacts.ViewModels;
using IxvaRen.UI.Dialogs;

namespace Contacts.Views;

/// <summary>
/// Main application window.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Bubble routing runs this handler after the focused control has seen the key, so a
        // control that handles it first prevents the deletion.
        AddHandler(KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Bubble);
    }

    private async void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        bool delete =
            e.Key == Key.Delete
            || (e.Key == Key.Back && OperatingSystem.IsMacOS());

        if (!delete || e.Handled)
        {
            return;
        }

        // Skip editable text boxes so the key keeps its normal in-text role.
        if (e.Source is TextBox)
        {
            return;
        }

        if (DataContext is not MainWindowViewModel vm
            || vm.SelectedContact is null)
        {
            return;
        }

        // This is set before awaiting, because the rest of the routing continues once the handler
        // yields.
        e.Handled = true;
        await vm.RequestDeleteAsync();
    }
}
