using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Contacts.Views;

/// <summary>The card pane: a <see cref="ViewModels.ContactCardViewModel"/> read or edited.
/// Export and Add Field are the main window's handlers.</summary>
public partial class ContactCardView : UserControl
{
    public ContactCardView() => InitializeComponent();

    private void OnExportCard(object? sender, RoutedEventArgs e) => (TopLevel.GetTopLevel(this) as MainWindow)?.OnExportCard(sender, e);

    private void OnAddFieldClick(object? sender, RoutedEventArgs e) => (TopLevel.GetTopLevel(this) as MainWindow)?.OnAddFieldClick(sender, e);
}
