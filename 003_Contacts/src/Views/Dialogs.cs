using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Contacts.ViewModels;

namespace Contacts.Views;

/// <summary>The small asking windows of the app, built in code.</summary>
public static class Dialogs
{
    /// <summary>Asks for one line of text, starting from <paramref name="initial"/> (selected).
    /// Null when cancelled. With <paramref name="multiline"/> the box takes several lines.</summary>
    public static async Task<string?> PromptAsync(Window owner, string title, string message, string initial, string okLabel, bool multiline)
    {
        TextBox box = new() { Text = initial, AcceptsReturn = multiline, MinWidth = 320 };
        string? result = null;
        Window dialog = Frame(owner, title, message, box, okLabel, () => result = box.Text ?? string.Empty);
        dialog.Opened += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };
        await dialog.ShowDialog(owner);
        return result;
    }

    /// <summary>A window with a message, one control under it, and OK and Cancel buttons;
    /// <paramref name="ok"/> runs when OK closes it.</summary>
    internal static Window Frame(Window owner, string title, string message, Control body, string okLabel, Action ok)
    {
        Window dialog = new()
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Icon = owner.Icon,
        };
        Button okButton = new() { Content = okLabel, IsDefault = true, MinWidth = 80 };
        okButton.Classes.Add("accent");
        Button cancelButton = new() { Content = "Cancel", IsCancel = true, MinWidth = 80 };
        okButton.Click += (_, _) =>
        {
            ok();
            dialog.Close();
        };
        cancelButton.Click += (_, _) => dialog.Close();
        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { cancelButton, okButton },
        };
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 12,
            MaxWidth = 480,
            Children =
            {
                new TextBlock { Text = title, FontWeight = Avalonia.Media.FontWeight.SemiBold, FontSize = 15, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                new TextBlock { Text = message, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                body,
                buttons,
            },
        };
        return dialog;
    }
}

/// <summary>Asks which address book to use.</summary>
public static class ChooseBookDialog
{
    /// <summary>The book chosen, or null when cancelled.</summary>
    public static async Task<BookViewModel?> ShowAsync(Window owner, string title, string message,
        IReadOnlyList<BookViewModel> books, BookViewModel? selected, string okLabel)
    {
        ComboBox picker = new()
        {
            ItemsSource = books,
            SelectedItem = selected ?? books.FirstOrDefault(),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinWidth = 320,
        };
        BookViewModel? result = null;
        Window dialog = Dialogs.Frame(owner, title, message, picker, okLabel, () => result = picker.SelectedItem as BookViewModel);
        await dialog.ShowDialog(owner);
        return result;
    }
}
