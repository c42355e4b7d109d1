using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Mail.ViewModels;
using IxvaRen.UI;

namespace Mail.Views;

public partial class AccountEditorWindow : Window
{
    public AccountEditorWindow()
    {
        InitializeComponent();

        // Narrow, the kind cards drop to a column and each server's three controls wrap into
        // two rows (the SMTP server especially, which no longer fits `SMTP server | port |
        // Security` on a phone). The arrangement is code-behind because it is per control.
        Narrow.Watch(this, 520, narrow =>
        {
            Kinds.Columns = narrow ? 1 : 2;
            ArrangeServer(narrow, IncomingHostBox, IncomingPortLabel, IncomingPortBox,
                IncomingSecurityBox);
            ArrangeServer(narrow, OutgoingHostBox, OutgoingPortLabel, OutgoingPortBox,
                OutgoingSecurityBox);
        });

        // Land the typing cursor in the email box, since that is what the window is for.
        Opened += (_, _) => Dispatcher.UIThread.Post(() => EmailBox.Focus(),
            DispatcherPriority.Input);
        Closing += (_, _) =>
        {
            // A window closed mid-save must not keep waiting on an answer nobody will show.
            if (DataContext is AccountEditorViewModel editor && editor.IsWorking)
            {
                // Only a save in progress is stopped; the close itself is never cancelled.
                editor.StopWaiting();
            }
        };
    }

    // The wide arrangement mirrors what the XAML does; the narrow one fills a row each so
    // nothing is squeezed under the one a tap needs.
    static void ArrangeServer(bool narrow, TextBox host, TextBlock portLabel, TextBox port,
        ComboBox security)
    {
        // Narrow, the host takes all three columns of row 0 alone, leaving row 1 to the port and
        // security.
        Grid.SetColumnSpan(host, narrow ? 3 : 1);
        // The port label only shows narrow, where the port no longer sits next to the host.
        portLabel.IsVisible = narrow;
        Grid.SetRow(port, narrow ? 1 : 0);
        Grid.SetColumn(port, narrow ? 1 : 2);
        port.HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
        port.Margin = narrow ? new Thickness(0, 4) : new Thickness(8, 4, 0, 4);
        Grid.SetRow(security, narrow ? 1 : 0);
        Grid.SetColumn(security, narrow ? 1 : 3);
        Grid.SetColumnSpan(security, narrow ? 3 : 1);
        // NaN clears the fixed 150 so the Stretch alignment can fill the spanned columns; wide, it
        // returns to 150 and left-aligned.
        security.Width = narrow ? double.NaN : 150;
        security.HorizontalAlignment = narrow ? HorizontalAlignment.Stretch : HorizontalAlignment.Left;
        // Port and security both sit in row 1 from column 1, so the port box stays left-aligned
        // and this 78 left margin keeps the security box clear of it on the same row.
        security.Margin = narrow ? new Thickness(78, 4, 0, 4) : new Thickness(8, 4, 0, 4);
    }

    async void OnEmailLostFocus(object? sender, RoutedEventArgs e)
    {
        // With any other DataContext, leaving the box checks nothing.
        if (DataContext is AccountEditorViewModel editor)
        {
            await editor.EmailCommittedAsync();
        }
    }
}
