using Avalonia.Controls;

namespace Contacts.Views;

/// <summary>One address line of the card editor.</summary>
public partial class AddressEditorView : UserControl
{
    public AddressEditorView() => InitializeComponent();
}
