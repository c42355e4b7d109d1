using System;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Threading;
using Contacts.ViewModels;

namespace Contacts.Views
{
    /// <summary>
    /// Main application window. Hosts the menu, contact list, import progress
    /// bar, status text, and the status-bar country dropdown.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Circle of radius 9 centred at (12,12), crossed by a bar from x 7.5 to 16.5. The arc ends
        /// at 11.99 rather than 12 because an arc whose end equals its start draws nothing.
        /// </summary>
        private const string RemoveIconData = "M12,3 A9,9 0 1 1 11.99,3 Z M7.5,12 L16.5,12";

        /// <summary>
        /// Creates the main window and routes parse-time UI callbacks.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Progress may be reported off the UI thread, so control updates are posted to the
            // dispatcher.
            OcrProgressHandler.OnProgress = pct => Dispatcher.UIThread.Post(() =>
            {
                ImportProgress.Value = pct;
                // Only exactly 0 or 1 hides the bar; other values leave its visibility unchanged.
                if (pct == 0 || pct == 1) ImportProgress.IsVisible = false;
            });
            OcrErrorHandler.OnError = ex => Dispatcher.UIThread.Post(async () =>
            {
                // Without the view model as data context, the error is dropped with no crash file
                // or message.
                if (DataContext is not MainWindowViewModel vm) return;
                var path = await OcrException.WriteCrashFileAsync(
                    ex, vm._currentPath, vm.UseHybridOcr, vm.IsMassachusetts);
                vm.ErrorMessage = $"{ex.Message}\n(Details saved to {path})";
                vm.IsParsing = false;
            });
        }

        /// <summary>
        /// Builds the editable row for one phone number.
        /// </summary>
        private static Control BuildPhoneRow()
        {
            return BuildEditableRow("Remove phone");
        }

        /// <summary>
        /// Builds the editable row for one e-mail address.
        /// </summary>
        private static Control BuildEmailRow()
        {
            return BuildEditableRow("Remove email");
        }

        /// <summary>
        /// Lays out a remove button, a label picker and a value box in three columns.
        /// </summary>
        private static Control BuildEditableRow(string removeName)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*")
            };

            var icon = new Path
            {
                Data = Geometry.Parse(RemoveIconData)
            };
            icon.Classes.Add("icon");

            var remove = new Button
            {
                Content = icon
            };
            remove.Classes.Add("remove");
            // Bound against each row's data context, which must expose RemoveCommand,
            // LabelOptions, Label, Value and Placeholder.
            remove[!Button.CommandProperty] = new Binding("RemoveCommand");
            ToolTip.SetTip(remove, "Remove");
            // Screen readers get a phone- or e-mail-specific name while the tooltip stays generic.
            AutomationProperties.SetName(remove, removeName);
            grid.Children.Add(remove);

            var label = new ComboBox();
            Grid.SetColumn(label, 1);
            label.Classes.Add("label");
            label[!ItemsControl.ItemsSourceProperty] = new Binding("LabelOptions");
            label[!SelectingItemsControl.SelectedItemProperty] = new Binding("Label");
            grid.Children.Add(label);

            var value = new TextBox();
            Grid.SetColumn(value, 2);
            value.Classes.Add("edit");
            value[!TextBox.TextProperty] = new Binding("Value");
            value[!TextBox.PlaceholderTextProperty] = new Binding("Placeholder");
            grid.Children.Add(value);

            return grid;
        }
    }
}
