/*
 * Settings window that switches between side navigation and a page picker as Narrow.Watch reports
 * narrow or wide at 600, and edits accounts on double-tap.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Mail.Core;
using Mail.ViewModels;
using IxvaRen.UI;

namespace Mail.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        Narrow.Watch(this, 600, narrow =>
        {
            // Narrow mode gives the first column zero width, so the hidden Nav leaves no gap.
            Root.ColumnDefinitions = new ColumnDefinitions(narrow ? "0,*" : "200,*");
            Nav.IsVisible = !narrow;
            PagePicker.IsVisible = narrow;
            Pages.Margin = narrow ? new Avalonia.Thickness(8) : new Avalonia.Thickness(0, 12, 12, 12);
        });
    }

    // Double-clicking an account opens it for editing.
    private void OnAccountDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Checking CanExecute first means a double-tap does nothing while the edit command is
        // disabled.
        if (DataContext is SettingsViewModel model && model.EditAccountCommand.CanExecute(null))
            model.EditAccountCommand.Execute(null);
    }
}
