using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace Contacts.Views;

public partial class SmartGroupWindow : Window
{
    public SmartGroupWindow()
    {
        InitializeComponent();
        // The XAML's Window.narrow styles wrap each condition onto two lines; 600 equals MinWidth.
        IxvaRen.UI.Narrow.Watch(this, 600, _ => { });

        // Put the caret in the name box when the window shows.
        Opened += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            NameBox.Focus();
            // Selecting all lets typing replace an existing name when editing.
            NameBox.SelectAll();
        }, DispatcherPriority.Input);
    }
}
