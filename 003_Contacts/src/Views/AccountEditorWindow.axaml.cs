using Avalonia.Controls;
using Contacts.ViewModels;

namespace Contacts.Views;

/// <summary>Adding or changing one account.</summary>
public partial class AccountEditorWindow : Window
{
    public AccountEditorWindow()
    {
        InitializeComponent();
        Opened += (_, _) => UserNameBox.Focus();
        // Closing the window while a sign-in waits calls the wait off, so a late result is never applied.
        Closing += (_, _) =>
        {
            if (DataContext is AccountEditorViewModel { IsWorking: true } editor) editor.StopWaiting();
        };
    }
}
