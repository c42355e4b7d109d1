using System;
using System.Runtime.CompilerServices;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Contacts.ViewModels;
using IxvaRen.UI.Controls.Dialogs;

namespace Contacts.Views;

/// <summary>
/// Main application window. Attaches the dialog host, routes window closing
/// through the shell view model and provides the editor row templates for a
/// contact's dates and related names.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>Row template for a contact's dates.</summary>
    internal static readonly FuncDataTemplate<object> DateRowTemplate =
        new((_, _) => BuildLabeledRow("Remove date"));

    /// <summary>Row template for a contact's related names.</summary>
    internal static readonly FuncDataTemplate<object> RelatedNameRowTemplate =
        new((_, _) => BuildLabeledRow("Remove related name"));

    public MainWindow()
    {
        InitializeComponent();

        // Use the branded logo as the taskbar and titlebar icon; it is set
        // again once the window has opened.
        this.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Contacts/App.ico")));
        Opened += (_, _) => this.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Contacts/App.ico")));

        // Dialogs shown through the shell's dialog host appear inside this window.
        this.AttachDialogHost(AppShellViewModel.DialogHost);
    }

    /// <summary>
    /// Builds an editable row: a remove button, a label picker and a value
    /// field with a placeholder.
    /// </summary>
    private static Control BuildLabeledRow(string removeName)
    {
        // The button and picker size to their content, and the value field takes the remaining
        // width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*") };

        var remove = new Button();
        // The style classes on these controls are the hooks for the row's styling.
        remove.Classes.Add("remove");
        // These bindings resolve against the row's DataContext, which must expose RemoveCommand,
        // LabelOptions, Label, Value and Placeholder.
        remove.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        ToolTip.SetTip(remove, "Remove");
        // Screen readers get the row-specific name, while the tooltip stays generic.
        AutomationProperties.SetName(remove, removeName);
        var icon = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M12,3 A9,9 0 1 1 11.99,3 Z M7.5,12 L16.5,12"),
        };
        icon.Classes.Add("icon");
        remove.Content = icon;
        grid.Children.Add(remove);

        var label = new ComboBox();
        Grid.SetColumn(label, 1);
        label.Classes.Add("label");
        label.Bind(ItemsControl.ItemsSourceProperty, new Binding("LabelOptions"));
        label.Bind(ComboBox.SelectedItemProperty, new Binding("Label"));
        grid.Children.Add(label);

        var value = new TextBox();
        Grid.SetColumn(value, 2);
        value.Classes.Add("edit");
        value.Bind(TextBox.TextProperty, new Binding("Value"));
        value.Bind(TextBox.PlaceholderTextProperty, new Binding("Placeholder"));
        grid.Children.Add(value);

        return grid;
    }

    /// <summary>Minimize the window — wired to the caption minimize button.</summary>
    private void Minimize_Click(object? sender, RoutedEventArgs e)
        => WindowState = WindowState.Minimized;

    /// <summary>
    /// Esc asks the shell to close the topmost dialog, one dialog per press.
    /// </summary>
    protected override async void OnKeyDown(KeyEventArgs e)
    {
        // Escape already consumed by another handler, such as an open drop-down, does not also
        // close a dialog.
        base.OnKeyDown(e);
        // Plain Esc only; ignored while a dialog is open or an update is
        // being applied.
        if (e.Key != Key.Escape || e.Handled || IsDialogOpen || UpdateService.IsApplyingUpdate)
            return;
        AppShellViewModel.GetShell(this)?.RequestCloseTop();
    }

    /// <summary>
    /// Defers a user-initiated close to the shell view model so that a dirty
    /// workspace can be confirmed before the window goes away.
    /// </summary>
    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);

        // While an update is being applied, never defer: the installer must
        // be able to close and replace the running app.
        if (UpdateService.IsApplyingUpdate)
            return;

        // Only closes coming from the window itself are mediated.
        if (e.CloseReason != WindowCloseReason.WindowClosing)
            return;

        // Cancel must be set before the first await, because the window reads it as soon as this
        // handler yields. Later changes would come too late to stop the close.
        e.Cancel = true;

        var shell = AppShellViewModel.GetShell(this);

        // Ask the shell synchronously whether close mediation is active.
        CloseRequestResult syncResult = shell?.TryRequestCloseSync() ?? CloseRequestResult.Denied_ModeUnknown;

        // Mediation counts as active unless the shell reports no handler or could not tell its
        // mode.
        bool mediationActive = syncResult != CloseRequestResult.Allowed_NoHandler
                               && syncResult != CloseRequestResult.Denied_ModeUnknown;
        // Even then, a shell that was found, or no known host, keeps the close mediated.
        if (!mediationActive)
            mediationActive = shell != null || !AppShellViewModel.HasKnownHost();
        if (!mediationActive || shell is null)
        {
            // Nothing mediates the close (or no shell is there to), so let it proceed.
            e.Cancel = false;
            return;
        }

        try
        {
            // The shell runs the decision below with a cancellation token and decides whether the
            // window closes.
            await shell!.CloseWindowAsync(async ct =>
            {
                // A no-handler result is passed straight back without asking the shell again.
                if (syncResult == CloseRequestResult.Allowed_NoHandler)
                    return CloseRequestResult.Allowed_NoHandler;

                if (syncResult != CloseRequestResult.Denied_ModeUnknown)
                    return await shell.TryRequestClose(ct);

                return await shell.TryRequestClose(ct);
            });
        }
        finally
        {
            // Re-issue the close outside the mediated request.
            if (!e.CloseReason.HasFlag(WindowCloseReason.WindowClosing))
                Dispatcher.UIThread.Post(() => Close(CloseReason.WindowClosing), DispatcherPriority.Background);
        }
    }
}
