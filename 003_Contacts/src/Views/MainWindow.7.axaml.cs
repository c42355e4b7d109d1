using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Contacts.Views;

/// <summary>
/// The only window. A TabControl — the first page is Individuals, the
/// second is Classes.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Loading the XAML also hooks OnTabChanged to the TabControl.
        AvaloniaXamlLoader.Load(this);
    }

    private void OnTabChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Switching tabs moves the keyboard to the tab being revealed — and
        // with nothing there to read, Orca announces the window's first
        // heading, i.e. the list being left ("Individuals", "Classes"). Send
        // the focus somewhere meaningful instead: the first field of the
        // first panel in the tab, asynchronously so the move is committed
        // once before we touch it.
        if (sender is not TabControl tabs) return;

        // Background priority runs after layout, so the revealed tab's controls are already in the
        // visual tree when searched.
        Dispatcher.UIThread.Post(() =>
        {
            // Takes the first match in visual-tree order; null or non-visual SelectedContent falls
            // to the else branch.
            if ((tabs.SelectedContent as Visual)?.GetVisualDescendants()
                    .OfType<InputElement>()
                    .FirstOrDefault(c => c.Focusable && c.IsVisible && c.IsEnabled) is { } field)
            {
                // El Focus devuelve false en silencio si el control no puede
                // tomarlo (se mira arriba), así que registramos el diagnóstico
                // tras llamarlo, no antes. Si Orca vuelve a leer el título de
                // la lista al cambiar de pestaña, esto dice ya dónde está el
                // foco.
                bool moved = field.Focus();
                // Debug.WriteLine is compiled out of release builds, so this costs nothing there.
                Debug.WriteLine($"Contacts: tab {tabs.SelectedIndex}, focus → " +
                    $"{field.GetType().Name} ({AutomationProperties.GetName(field)}) " +
                    $"moved {moved}");
            }
            else
            {
                Debug.WriteLine($"Contacts: tab {tabs.SelectedIndex}, no focusable control");
            }
        }, DispatcherPriority.Background);
    }
}
