using Avalonia.Controls;
using Avalonia.Input;
using Contacts.ViewModels;
using IxvaRen.UI;

namespace Contacts.Views;

/// <summary>The settings: general choices and the accounts.</summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        // Below 520 the side list is hidden and the page drop-down shown; both bind to SelectedPage.
        Narrow.Watch(this, 520, narrow =>
        {
            Root.ColumnDefinitions = new ColumnDefinitions(narrow ? "0,*" : "180,*");
            Nav.IsVisible = !narrow;
            PagePicker.IsVisible = narrow;
            PagesPanel.Margin = narrow ? new Avalonia.Thickness(8) : new Avalonia.Thickness(0, 12, 12, 12);
        });
    }

    // Double-clicking an account opens it for editing.
    private void OnAccountDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is SettingsViewModel model && model.EditAccountCommand.CanExecute(null))
            model.EditAccountCommand.Execute(null);
    }
}
